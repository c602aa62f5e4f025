/*
 * A StreamWriter that escapes XML special characters in each written line while keeping the markup
 * itself. Parse handles one line at a time. Comments and declarations pass through unchanged. For
 * other lines it keeps the leading whitespace, rebuilds an opening tag with escaped attribute
 * values, escapes the text content, and re-emits a closing tag found at the line end. Text in
 * front of a tag is escaped, and the rest of the line is parsed recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DentalCAM.Utils {
    public class XMLStreamWriter : StreamWriter {
        public XMLStreamWriter(FileStream stream) : base(stream) {
            //NOP
        }

        public override void WriteLine(string line) {
            base.WriteLine(Parse(line));
        }

        /// <summary>
        /// Write goes through WriteLine, so every Write call also ends the line.
        /// </summary>
        public override void Write(string line) {
            WriteLine(line);
        }

        private string Parse(string line) {
            string testline = line;

            if (testline.Trim().StartsWith("<!--") || testline.Trim().StartsWith("<?xml")) {
                return line;
            }
            StringBuilder retLine = new StringBuilder();
            // Matches an opening tag that is followed by more text on the same line, since the
            // (?!$) rejects a tag at the line end; quoted attribute values may contain '>'. A
            // match sets emptyContent, so the content after the tag is escaped further down.
            Regex rx = new Regex("\\s*<(\\w+)\\s*((?:[^>\"']|\"[^\"]*\"|'[^']*')*)\\/?>(?!$)");
            Match m = rx.Match(line);
            bool isOpenCloseTag = m.Success;
            bool emptyContent = false;
            bool isClosingTag = false;

            if (!isOpenCloseTag) {
                // This fallback matches a tag with nothing after it, such as <item id="5"/>.
                rx = new Regex("\\s*<(\\w+)\\s*(.*)\\/?>");
                m = rx.Match(line);
                isOpenCloseTag = m.Success;
            } else {
                emptyContent = true;
            }

            rx = new Regex("(\\s*).*");
            Match ws = rx.Match(line);

            // Leading whitespace is copied verbatim and the rest of the line is trimmed, which
            // preserves the indentation.
            if (ws.Success && ws.Groups.Count >= 1) {
                retLine.Append(ws.Groups[1].Value);
                line = line.Trim();
            }

            if (isOpenCloseTag) {
                string tagName = m.Groups[1].Value;

                // For "x & y <b>", the text "x & y" is escaped and "<b>" is parsed by a recursive
                // call.
                if (!testline.Trim().StartsWith("<" + tagName)) {
                    //The string contains data before the the xml element, they could be a part of he entered content, we want to escape it
                    String unknownTag = line.Substring(0, line.IndexOf("<" + tagName));
                    retLine.Append(SecurityElement.Escape(unknownTag));
                    //handle rest of the line
                    retLine.Append(Parse(line.Substring(line.IndexOf("<" + tagName))));
                    return retLine.ToString();
                }

                retLine.Append("<" + tagName);

                string attData = m.Groups[2].Value;
                Dictionary<string, string> attDic = new Dictionary<string, string>();

                if (attData.Length >= 1) {
                    // A trailing slash marks a self-closing tag and is removed before the
                    // attributes are split.
                    if (attData.EndsWith("/")) {
                        attData = attData.Substring(0, attData.Length - 1);
                        isClosingTag = true;
                    }
                    attData = attData.Trim();
                    // The lookahead accepts name= only when the rest of the string has balanced
                    // quotes, so equals signs inside values are not taken for attribute names.
                    rx = new Regex("\\w+(?::\\w+)*=(?=(?:[^\"']|\"[^\"]*\"|'[^']*')*$)");
                    MatchCollection mc = rx.Matches(attData);

                    for (int i = 0; i < mc.Count; i++) {
                        Match curMatch = mc[i];
                        int start;
                        start = start = curMatch.Index + curMatch.Value.Length;

                        int Len = 0;

                        // Each value runs from after name= to one character before the next name,
                        // which is the separating space, and then loses its first and last
                        // characters, the quotes. For id="5" label="a<b", id gets 5 and label gets
                        // a<b, which is written back as a&lt;b.
                        if (i < mc.Count - 1) {
                            Len = mc[i + 1].Index - 1;
                        } else {
                            Len = attData.Length;
                        }

                        string value = attData.Substring(start, Len - start);
                        value = value.Substring(1);
                        value = value.Substring(0, value.Length - 1);
                        string key = curMatch.Value;
                        key = key.Substring(0, key.Length - 1);
                        // A repeated attribute name keeps only its last value.
                        attDic[key] = value;
                    }
                }

                foreach (string key in attDic.Keys) {
                    retLine.Append(" " + key + "=\"" + SecurityElement.Escape(attDic[key]) + "\"");
                }

                if (isClosingTag) {
                    retLine.Append("/>");
                } else {
                    retLine.Append(">");
                }

                if (emptyContent) {
                    // Captures the text between the tag and a closing tag, or up to the line end
                    // when there is none. The first non-empty group is escaped, so <n>A&B</n>
                    // yields <n>A&amp;B</n>.
                    rx = new Regex("\\s*<\\w+(?:[^>\"']|\"[^\"]*\"|'[^']*')*>(.*)<\\/\\w+\\s*>|<\\w+(?:[^>\"']|\"[^\"]*\"|'[^']*')*>(.*)$");
                    m = rx.Match(line);
                    string content = null;

                    for (int i = 1; i < m.Groups.Count; i++) {
                        Group g = m.Groups[i];

                        if (g.Value != null && g.Value.Length >= 1) {
                            content = g.Value;
                            break;
                        }
                    }

                    if (content != null) {
                        retLine.Append(SecurityElement.Escape(content));
                    }
                }

                isClosingTag = false;
                rx = new Regex("</" + tagName + "\\s*>$");
                m = rx.Match(line);

                if (m.Success) {
                    isClosingTag = true;
                }

                if (isClosingTag) {
                    if (emptyContent) {
                        retLine.Append("</" + tagName + ">");
                    } else {
                        retLine.Append("/>");
                    }
                }
            } else {
                // For lines without an opening tag, the text before a closing tag, or the whole
                // line, is escaped and any closing tag is added back; a lone </n> yields just
                // </n>.
                rx = new Regex("\\s*(.*)<\\/\\w+\\s*>$|(.*)");
                m = rx.Match(line);

                if (m.Success) {
                    string content = null;

                    for (int i = 1; i < m.Groups.Count; i++) {
                        Group g = m.Groups[i];

                        if (g.Value != null && g.Value.Length >= 1) {
                            content = g.Value;
                            break;
                        }
                    }

                    if (content != null) {
                        retLine.Append(SecurityElement.Escape(content));
                    }
                }

                isClosingTag = false;
                rx = new Regex("</(\\w+){1}\\s*>$");
                m = rx.Match(line);

                if (m.Success) {
                    isClosingTag = true;
                }

                if (isClosingTag) {
                    retLine.Append("</" + m.Groups[1].Value + ">");
                }
            }

            return retLine.ToString();
        }
    }
}
