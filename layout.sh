#!/bin/bash
# Lays out, beside the built NotebookLinter.exe, the tools that it runs from its own folder.
set -e
cd "$(dirname "$0")"
out=src/Notebook-Lint/NotebookLinter/bin/Debug/net48
mkdir -p $out/Python
ln -sfn /usr/bin/python3 $out/Python/python
dotnet build stubs/CloudSQLCodeCheck -o $out/CloudSQLCodeCheck
mkdir -p $out/java/bin $out/ScalaStyle
ln -sfn "$(command -v java)" $out/java/bin/java.exe
javac -d stubs/ScalaStyle/obj stubs/ScalaStyle/ScalaStyle.java
jar --create --file $out/ScalaStyle/scalastyle_2.12-1.0.0-batch.jar --main-class ScalaStyle -C stubs/ScalaStyle/obj .
