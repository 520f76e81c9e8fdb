// Stand-in for scalastyle_2.12-1.0.0-batch.jar, the Scalastyle that NotebookLinter runs, which no registry here serves.
// Usage: java -jar <jar> "<scala file>" -c "<config>" -v true --xmlOutput "<xml>". It applies the regex of each
// enabled check of the config to every line of the Scala file, and writes each match as an error in checkstyle XML.
import java.io.File;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.List;
import java.util.regex.Pattern;
import javax.xml.parsers.DocumentBuilderFactory;
import org.w3c.dom.Element;
import org.w3c.dom.NodeList;

public class ScalaStyle {
    public static void main(String[] args) throws Exception {
        String file = null, config = null, xmlOutput = null;
        for (int i = 0; i < args.length; i++) {
            if (args[i].equals("-c")) config = args[++i];
            else if (args[i].equals("--xmlOutput")) xmlOutput = args[++i];
            else if (args[i].equals("-v")) i++;
            else file = args[i];
        }
        NodeList checks = DocumentBuilderFactory.newInstance().newDocumentBuilder().parse(new File(config))
            .getElementsByTagName("check");
        List<String> lines = Files.readAllLines(Paths.get(file));
        StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<checkstyle version=\"5.0\">\n");
        xml.append(" <file name=\"").append(escape(file)).append("\">\n");
        for (int k = 0; k < checks.getLength(); k++) {
            Element check = (Element) checks.item(k);
            if (!check.getAttribute("enabled").equals("true")) continue;
            Pattern regex = Pattern.compile(check.getElementsByTagName("parameter").item(0).getTextContent());
            String message = check.getElementsByTagName("customMessage").item(0).getTextContent();
            for (int n = 0; n < lines.size(); n++) {
                if (regex.matcher(lines.get(n)).find()) {
                    xml.append("  <error line=\"").append(n + 1).append("\" severity=\"").append(check.getAttribute("level"))
                        .append("\" message=\"").append(escape(message)).append("\"/>\n");
                }
            }
        }
        xml.append(" </file>\n</checkstyle>\n");
        Files.write(Paths.get(xmlOutput), xml.toString().getBytes(StandardCharsets.UTF_8));
    }

    static String escape(String text) {
        return text.replace("&", "&amp;").replace("<", "&lt;").replace("\"", "&quot;");
    }
}
