#!/bin/bash
# Lays out, beside the built NotebookLinter.exe, the tools that it runs from its own folder.
set -e
cd "$(dirname "$0")"
out=src/Notebook-Lint/NotebookLinter/bin/Debug/net48
mkdir -p $out/Python
ln -sfn /usr/bin/python3 $out/Python/python
dotnet build stubs/CloudSQLCodeCheck -o $out/CloudSQLCodeCheck
