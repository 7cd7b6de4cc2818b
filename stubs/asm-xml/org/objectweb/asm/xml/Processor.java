/*
 * Stand-in for the ASM 3.1 XML processor (org.objectweb.asm.xml.Processor of asm-all-3.1.jar),
 * which is not served here. Built over Debian's ASM 9 (libasm-java), it does only the two
 * conversions that Java.Assembler.ASM.Compiler asks for (shared/asm-xml.md):
 *   code singlexml -in IN.jar -out OUT.zip              class files to one classes.xml
 *   singlexml code -in IN.jar -out OUT.jar [-xslt T.xsl] classes.xml back to class files
 */
package org.objectweb.asm.xml;

import java.io.*;
import java.util.*;
import java.util.zip.*;
import javax.xml.parsers.DocumentBuilderFactory;
import javax.xml.transform.TransformerFactory;
import javax.xml.transform.dom.DOMResult;
import javax.xml.transform.stream.StreamSource;
import org.objectweb.asm.*;
import org.objectweb.asm.tree.*;
import org.objectweb.asm.util.Printer;
import org.w3c.dom.*;

public class Processor {
    private static final String[] WORDS = {"public", "private", "protected", "static", "final", "", "", "",
        "native", "interface", "abstract", "strict", "synthetic", "annotation", "enum"};

    public static void main(String[] args) {
        try {
            Map<String, String> options = new HashMap<>();
            for (int i = 2; i + 1 < args.length; i += 2)
                options.put(args[i], args[i + 1]);
            if (args.length >= 2 && args[0].equals("code") && args[1].equals("singlexml"))
                toXml(options.get("-in"), options.get("-out"));
            else if (args.length >= 2 && args[0].equals("singlexml") && args[1].equals("code"))
                toCode(options.get("-in"), options.get("-out"), options.get("-xslt"));
            else
                throw new IllegalArgumentException("usage: code singlexml|singlexml code -in IN -out OUT [-xslt T]");
        } catch (Exception e) {
            System.err.println(e);
            System.exit(1);
        }
    }

    // ---- access words

    private static String access(int flags, String kind) {
        StringBuilder s = new StringBuilder();
        for (int bit = 0; bit < 15; bit++) {
            if ((flags & (1 << bit)) == 0) continue;
            String word = WORDS[bit];
            if (bit == 5) word = kind.equals("class") ? "super" : kind.equals("method") ? "synchronized" : "";
            if (bit == 6) word = kind.equals("method") ? "bridge" : "volatile";
            if (bit == 7) word = kind.equals("method") ? "varargs" : "transient";
            if (!word.isEmpty()) s.append(s.length() > 0 ? " " : "").append(word);
        }
        return s.toString();
    }

    private static int access(String text) {
        int flags = 0;
        for (String word : text.trim().split("\\s+")) {
            int bit = Arrays.asList(WORDS).indexOf(word);
            if (word.equals("super") || word.equals("synchronized")) bit = 5;
            else if (word.equals("volatile") || word.equals("bridge")) bit = 6;
            else if (word.equals("transient") || word.equals("varargs")) bit = 7;
            if (bit >= 0 && !word.isEmpty()) flags |= 1 << bit;
        }
        return flags;
    }

    // ---- text of cst and value

    private static String escape(String s) {
        StringBuilder b = new StringBuilder();
        for (char c : s.toCharArray()) {
            if (c == '\\') b.append("\\\\");
            else if (c < 0x20 || c > 0x7e) b.append(String.format("\\u%04x", (int) c));
            else b.append(c);
        }
        return b.toString();
    }

    private static String unescape(String s) {
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < s.length(); i++) {
            char c = s.charAt(i);
            if (c == '\\' && i + 1 < s.length() && s.charAt(i + 1) == '\\') { b.append('\\'); i++; }
            else if (c == '\\' && i + 5 < s.length() && s.charAt(i + 1) == 'u') {
                b.append((char) Integer.parseInt(s.substring(i + 2, i + 6), 16)); i += 5;
            } else b.append(c);
        }
        return b.toString();
    }

    // ---- class files to XML

    private static class Writer {
        final StringBuilder out = new StringBuilder();
        final Map<LabelNode, String> labels = new HashMap<>();

        void open(String name, String... attributes) { element(name, false, attributes); }
        void empty(String name, String... attributes) { element(name, true, attributes); }
        void close(String name) { out.append("</").append(name).append(">\n"); }

        void element(String name, boolean empty, String... attributes) {
            out.append('<').append(name);
            for (int i = 0; i + 1 < attributes.length; i += 2) {
                if (attributes[i + 1] == null) continue;
                out.append(' ').append(attributes[i]).append("=\"").append(attributes[i + 1]
                    .replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;")).append('"');
            }
            out.append(empty ? "/>\n" : ">\n");
        }

        String label(LabelNode label) {
            return labels.computeIfAbsent(label, l -> "L" + labels.size());
        }
    }

    private static void writeClass(Writer w, ClassNode c) {
        w.open("class", "access", access(c.access, "class"), "name", c.name, "parent", c.superName,
            "major", String.valueOf(c.version & 0xffff), "minor", String.valueOf(c.version >>> 16), "signature", c.signature);
        w.open("interfaces");
        for (String name : c.interfaces) w.empty("interface", "name", name);
        w.close("interfaces");
        if (c.sourceFile != null) w.empty("source", "file", c.sourceFile);
        for (InnerClassNode i : c.innerClasses)
            w.empty("innerclass", "access", access(i.access, "inner"), "name", i.name, "outerName", i.outerName, "innerName", i.innerName);
        for (FieldNode f : c.fields)
            w.empty("field", "access", access(f.access, "field"), "name", f.name, "desc", f.desc, "signature", f.signature,
                "value", f.value == null ? null : escape(f.value.toString()));
        for (MethodNode m : c.methods) {
            w.labels.clear();
            w.open("method", "access", access(m.access, "method"), "name", m.name, "desc", m.desc, "signature", m.signature);
            w.open("exceptions");
            for (String name : m.exceptions) w.empty("exception", "name", name);
            w.close("exceptions");
            if (m.instructions.size() > 0) {
                w.open("code");
                for (TryCatchBlockNode t : m.tryCatchBlocks)
                    w.empty("TryCatch", "start", w.label(t.start), "end", w.label(t.end), "handler", w.label(t.handler), "type", t.type);
                for (AbstractInsnNode insn : m.instructions) writeInstruction(w, insn);
                if (m.localVariables != null)
                    for (LocalVariableNode v : m.localVariables)
                        w.empty("LocalVar", "name", v.name, "desc", v.desc, "signature", v.signature,
                            "start", w.label(v.start), "end", w.label(v.end), "var", String.valueOf(v.index));
                w.empty("Max", "maxStack", String.valueOf(m.maxStack), "maxLocals", String.valueOf(m.maxLocals));
                w.close("code");
            }
            w.close("method");
        }
        w.close("class");
    }

    private static void writeInstruction(Writer w, AbstractInsnNode insn) {
        String op = insn.getOpcode() >= 0 ? Printer.OPCODES[insn.getOpcode()] : null;
        switch (insn.getType()) {
            case AbstractInsnNode.LABEL: w.empty("Label", "name", w.label((LabelNode) insn)); break;
            case AbstractInsnNode.LINE: {
                LineNumberNode l = (LineNumberNode) insn;
                w.empty("LineNumber", "line", String.valueOf(l.line), "start", w.label(l.start));
                break;
            }
            case AbstractInsnNode.FRAME: break;
            case AbstractInsnNode.INSN: w.empty(op); break;
            case AbstractInsnNode.INT_INSN: w.empty(op, "value", String.valueOf(((IntInsnNode) insn).operand)); break;
            case AbstractInsnNode.VAR_INSN: w.empty(op, "var", String.valueOf(((VarInsnNode) insn).var)); break;
            case AbstractInsnNode.TYPE_INSN: w.empty(op, "desc", ((TypeInsnNode) insn).desc); break;
            case AbstractInsnNode.FIELD_INSN: {
                FieldInsnNode f = (FieldInsnNode) insn;
                w.empty(op, "owner", f.owner, "name", f.name, "desc", f.desc);
                break;
            }
            case AbstractInsnNode.METHOD_INSN: {
                MethodInsnNode m = (MethodInsnNode) insn;
                w.empty(op, "owner", m.owner, "name", m.name, "desc", m.desc);
                break;
            }
            case AbstractInsnNode.JUMP_INSN: w.empty(op, "label", w.label(((JumpInsnNode) insn).label)); break;
            case AbstractInsnNode.LDC_INSN: {
                Object cst = ((LdcInsnNode) insn).cst;
                String desc = cst instanceof Type ? "Lorg/objectweb/asm/Type;" : "L" + cst.getClass().getName().replace('.', '/') + ";";
                w.empty(op, "cst", escape(cst instanceof Type ? ((Type) cst).getDescriptor() : cst.toString()), "desc", desc);
                break;
            }
            case AbstractInsnNode.IINC_INSN: {
                IincInsnNode i = (IincInsnNode) insn;
                w.empty(op, "var", String.valueOf(i.var), "inc", String.valueOf(i.incr));
                break;
            }
            case AbstractInsnNode.TABLESWITCH_INSN: {
                TableSwitchInsnNode t = (TableSwitchInsnNode) insn;
                w.open(op, "min", String.valueOf(t.min), "max", String.valueOf(t.max), "dflt", w.label(t.dflt));
                for (LabelNode l : t.labels) w.empty("label", "name", w.label(l));
                w.close(op);
                break;
            }
            case AbstractInsnNode.LOOKUPSWITCH_INSN: {
                LookupSwitchInsnNode t = (LookupSwitchInsnNode) insn;
                w.open(op, "dflt", w.label(t.dflt));
                for (int i = 0; i < t.keys.size(); i++)
                    w.empty("label", "key", String.valueOf(t.keys.get(i)), "name", w.label(t.labels.get(i)));
                w.close(op);
                break;
            }
            case AbstractInsnNode.MULTIANEWARRAY_INSN: {
                MultiANewArrayInsnNode m = (MultiANewArrayInsnNode) insn;
                w.empty(op, "desc", m.desc, "dims", String.valueOf(m.dims));
                break;
            }
            default: throw new IllegalArgumentException("Unsupported instruction " + op);
        }
    }

    private static void toXml(String in, String out) throws IOException {
        Writer w = new Writer();
        w.open("classes");
        try (ZipFile zip = new ZipFile(in)) {
            for (ZipEntry entry : Collections.list(zip.entries())) {
                if (!entry.getName().endsWith(".class")) continue;
                ClassNode c = new ClassNode();
                try (InputStream input = zip.getInputStream(entry)) {
                    new ClassReader(input).accept(c, ClassReader.SKIP_FRAMES);
                }
                writeClass(w, c);
            }
        }
        w.close("classes");
        try (ZipOutputStream zip = new ZipOutputStream(new FileOutputStream(out))) {
            zip.putNextEntry(new ZipEntry("classes.xml"));
            zip.write(w.out.toString().getBytes("UTF-8"));
            zip.closeEntry();
        }
    }

    // ---- XML to class files

    private static String attr(Element e, String name) {
        return e.hasAttribute(name) ? e.getAttribute(name) : null;
    }

    private static int number(Element e, String name) {
        return Integer.parseInt(e.getAttribute(name));
    }

    private static List<Element> children(Node node, String name) {
        List<Element> result = new ArrayList<>();
        for (Node n = node.getFirstChild(); n != null; n = n.getNextSibling())
            if (n instanceof Element && (name == null || n.getNodeName().equals(name))) result.add((Element) n);
        return result;
    }

    private static Object constant(String text, String desc) {
        text = unescape(text);
        switch (desc) {
            case "I": case "Z": case "B": case "C": case "S": case "Ljava/lang/Integer;": return Integer.valueOf(text);
            case "J": case "Ljava/lang/Long;": return Long.valueOf(text);
            case "F": case "Ljava/lang/Float;": return Float.valueOf(text);
            case "D": case "Ljava/lang/Double;": return Double.valueOf(text);
            case "Lorg/objectweb/asm/Type;": return Type.getType(text);
            default: return text;
        }
    }

    private static final Map<String, Integer> OPCODES = new HashMap<>();
    static {
        for (int i = 0; i < Printer.OPCODES.length; i++)
            if (Printer.OPCODES[i] != null && !Printer.OPCODES[i].isEmpty()) OPCODES.put(Printer.OPCODES[i], i);
    }

    private static MethodNode readMethod(Element m) {
        List<String> exceptions = new ArrayList<>();
        for (Element exs : children(m, "exceptions"))
            for (Element ex : children(exs, "exception")) exceptions.add(ex.getAttribute("name"));
        MethodNode method = new MethodNode(Opcodes.ASM9, access(m.getAttribute("access")), m.getAttribute("name"),
            m.getAttribute("desc"), attr(m, "signature"), exceptions.toArray(new String[0]));
        Map<String, LabelNode> labels = new HashMap<>();
        java.util.function.Function<String, LabelNode> label = name -> labels.computeIfAbsent(name, n -> new LabelNode());
        for (Element code : children(m, "code")) {
            for (Element e : children(code, null)) {
                String name = e.getNodeName();
                Integer op = OPCODES.get(name);
                switch (name) {
                    case "TryCatch":
                        method.tryCatchBlocks.add(new TryCatchBlockNode(label.apply(e.getAttribute("start")),
                            label.apply(e.getAttribute("end")), label.apply(e.getAttribute("handler")), attr(e, "type")));
                        continue;
                    case "Label": method.instructions.add(label.apply(e.getAttribute("name"))); continue;
                    case "LineNumber":
                        method.instructions.add(new LineNumberNode(number(e, "line"), label.apply(e.getAttribute("start"))));
                        continue;
                    case "LocalVar":
                        method.localVariables.add(new LocalVariableNode(e.getAttribute("name"), e.getAttribute("desc"),
                            attr(e, "signature"), label.apply(e.getAttribute("start")), label.apply(e.getAttribute("end")), number(e, "var")));
                        continue;
                    case "Max": method.maxStack = number(e, "maxStack"); method.maxLocals = number(e, "maxLocals"); continue;
                    case "frame": continue;
                }
                if (op == null) throw new IllegalArgumentException("Unknown instruction " + name);
                AbstractInsnNode insn;
                if (e.hasAttribute("owner") && name.startsWith("INVOKE"))
                    insn = new MethodInsnNode(op, e.getAttribute("owner"), e.getAttribute("name"), e.getAttribute("desc"), op == Opcodes.INVOKEINTERFACE);
                else if (e.hasAttribute("owner"))
                    insn = new FieldInsnNode(op, e.getAttribute("owner"), e.getAttribute("name"), e.getAttribute("desc"));
                else if (name.equals("LDC")) insn = new LdcInsnNode(constant(e.getAttribute("cst"), e.getAttribute("desc")));
                else if (name.equals("IINC")) insn = new IincInsnNode(number(e, "var"), number(e, "inc"));
                else if (name.equals("MULTIANEWARRAY")) insn = new MultiANewArrayInsnNode(e.getAttribute("desc"), number(e, "dims"));
                else if (name.equals("TABLESWITCH")) {
                    List<LabelNode> targets = new ArrayList<>();
                    for (Element l : children(e, "label")) targets.add(label.apply(l.getAttribute("name")));
                    insn = new TableSwitchInsnNode(number(e, "min"), number(e, "max"), label.apply(e.getAttribute("dflt")), targets.toArray(new LabelNode[0]));
                } else if (name.equals("LOOKUPSWITCH")) {
                    List<Element> items = children(e, "label");
                    int[] keys = new int[items.size()];
                    LabelNode[] targets = new LabelNode[items.size()];
                    for (int i = 0; i < keys.length; i++) {
                        keys[i] = number(items.get(i), "key");
                        targets[i] = label.apply(items.get(i).getAttribute("name"));
                    }
                    insn = new LookupSwitchInsnNode(label.apply(e.getAttribute("dflt")), keys, targets);
                } else if (e.hasAttribute("label")) insn = new JumpInsnNode(op, label.apply(e.getAttribute("label")));
                else if (e.hasAttribute("value")) insn = new IntInsnNode(op, number(e, "value"));
                else if (e.hasAttribute("var")) insn = new VarInsnNode(op, number(e, "var"));
                else if (e.hasAttribute("desc")) insn = new TypeInsnNode(op, e.getAttribute("desc"));
                else insn = new InsnNode(op);
                method.instructions.add(insn);
            }
        }
        return method;
    }

    private static byte[] readClass(Element e) {
        ClassNode c = new ClassNode();
        int major = number(e, "major");
        c.version = major | (e.hasAttribute("minor") ? number(e, "minor") << 16 : 0);
        c.access = access(e.getAttribute("access"));
        c.name = e.getAttribute("name");
        c.superName = attr(e, "parent");
        c.signature = attr(e, "signature");
        for (Element list : children(e, "interfaces"))
            for (Element i : children(list, "interface")) c.interfaces.add(i.getAttribute("name"));
        for (Element s : children(e, "source")) c.sourceFile = attr(s, "file");
        for (Element i : children(e, "innerclass"))
            c.innerClasses.add(new InnerClassNode(i.getAttribute("name"), attr(i, "outerName"), attr(i, "innerName"), access(i.getAttribute("access"))));
        for (Element f : children(e, "field"))
            c.fields.add(new FieldNode(access(f.getAttribute("access")), f.getAttribute("name"), f.getAttribute("desc"),
                attr(f, "signature"), f.hasAttribute("value") ? constant(f.getAttribute("value"), f.getAttribute("desc")) : null));
        for (Element m : children(e, "method")) c.methods.add(readMethod(m));

        ClassWriter writer = new ClassWriter(major >= 50 ? ClassWriter.COMPUTE_FRAMES : ClassWriter.COMPUTE_MAXS) {
            @Override
            protected String getCommonSuperClass(String type1, String type2) {
                try {
                    return super.getCommonSuperClass(type1, type2);
                } catch (RuntimeException | LinkageError error) {
                    return "java/lang/Object";
                }
            }
        };
        c.accept(writer);
        return writer.toByteArray();
    }

    private static void toCode(String in, String out, String xslt) throws Exception {
        Document document;
        try (ZipFile zip = new ZipFile(in)) {
            ZipEntry entry = zip.getEntry("classes.xml");
            if (entry == null) throw new FileNotFoundException(in + ": classes.xml");
            DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
            try (InputStream input = zip.getInputStream(entry)) {
                document = factory.newDocumentBuilder().parse(input);
            }
        }
        if (xslt != null) {
            DOMResult result = new DOMResult();
            TransformerFactory.newInstance().newTransformer(new StreamSource(new File(xslt)))
                .transform(new javax.xml.transform.dom.DOMSource(document), result);
            document = (Document) result.getNode();
        }
        List<Element> classes = document.getDocumentElement().getNodeName().equals("class")
            ? Collections.singletonList(document.getDocumentElement()) : children(document.getDocumentElement(), "class");
        try (ZipOutputStream zip = new ZipOutputStream(new FileOutputStream(out))) {
            for (Element e : classes) {
                byte[] bytes = readClass(e);
                zip.putNextEntry(new ZipEntry(e.getAttribute("name") + ".class"));
                zip.write(bytes);
                zip.closeEntry();
            }
        }
    }
}
