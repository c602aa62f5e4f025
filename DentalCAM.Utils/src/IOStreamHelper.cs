/*
 * Reads text files as UTF-8. When a file's bytes are not valid UTF-8, it decodes them with code
 * page 1252 and rewrites the file in UTF-8, so later reads see valid UTF-8. CreateReader and
 * ReadAllText both run the byte check in IsValidUtf8 before choosing an encoding. Both wrap any
 * decoding or rewrite failure in the same AggregateException from TextDecodingFailed. The
 * StreamWriter and text-writing methods emit UTF-8 without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DentalCAM.Utils
{
    public static class IOStreamHelper
    {
        /// <summary>
        /// Strict encoding with no BOM that throws on invalid data, so writing a string that holds
        /// an unpaired surrogate fails instead of silently substituting a character.
        /// </summary>
        public static Encoding UTF8_ENCODING = new UTF8Encoding(false, true);
        public static Encoding FALLBACK_ENCODING = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        /// <summary>
        /// Lenient twin used only for validation: invalid sequences decode to U+FFFD instead of
        /// throwing.
        /// </summary>
        static private readonly Encoding _utf8Lenient = new UTF8Encoding(false, false);
        static private string[] LINE_SEPARATORS = new string[] { "\r\n", "\n" };

        static private bool IsValidUtf8(byte[] bytes)
        {
            // Round-trips the bytes through the lenient codec. Any invalid sequence becomes
            // U+FFFD, whose re-encoded bytes differ from the input, so a length or byte mismatch
            // marks the data as invalid.
            byte[] recoded = _utf8Lenient.GetBytes(_utf8Lenient.GetChars(bytes));
            if (recoded.Length != bytes.Length) return false;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (recoded[i] != bytes[i])
                    return false;
            }
            return true;
        }

        public static StreamReader CreateReader(string path)
        {
            // OpenOrCreate with write access means a missing file is created empty, which passes
            // the check. The same handle can rewrite the file in place, while other openers may
            // only read.
            using (FileStream fileStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                byte[] bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, bytes.Length);
                if (!IsValidUtf8(bytes))
                {
                    try //Convert file from fallback Encoding to Prefered Encoding.
                    {
                        char[] chars = FALLBACK_ENCODING.GetChars(bytes);
                        bytes = UTF8_ENCODING.GetBytes(chars);
                        fileStream.Seek(0, SeekOrigin.Begin);
                        fileStream.Write(bytes, 0, bytes.Length);
                        // Truncates to the new length so no stale tail of the old bytes survives.
                        // Example: a lone 0xE9 byte is invalid UTF-8, code page 1252 reads it as
                        // é, and it is written back as C3 A9.
                        fileStream.SetLength(bytes.Length);
                    }
                    catch (Exception originalException)
                    {
                        throw TextDecodingFailed(path, originalException);
                    }
                }
                // The reader works on an in-memory copy, so the file handle is closed when the
                // using block ends even though the returned reader lives on.
                MemoryStream memoryStream = new MemoryStream(bytes);
                return new StreamReader(memoryStream, UTF8_ENCODING, false);
            }
        }

        public static StreamWriter CreateWriter(string path, FileShare shareMode = FileShare.None)
        {
            // FileMode.Create truncates an existing file before writing.
            return new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, shareMode), UTF8_ENCODING);
        }
        public static XMLStreamWriter CreateXMLWriter(string path, FileShare shareMode = FileShare.None)
        {
            return new XMLStreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, shareMode));
        }

        public static XMLStreamWriter CreateXMLWriter(FileStream stream)
        {
            return new XMLStreamWriter(stream);
        }
        public static StreamWriter CreateWriter(string path, FileMode mode, FileShare shareMode = FileShare.None)
        {
            return new StreamWriter(File.Open(path, mode, FileAccess.Write, shareMode), UTF8_ENCODING);
        }

        public static string ReadAllText(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (IsValidUtf8(bytes)) return UTF8_ENCODING.GetString(bytes);
            try
            {
                string content = FALLBACK_ENCODING.GetString(bytes);
                // Persists the converted text as UTF-8. A failure here is also caught below and
                // reported as a decoding error.
                WriteAllText(path, content);
                return content;
            }
            catch (Exception originalException)
            {
                throw TextDecodingFailed(path, originalException);
            }
        }

        public static void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents, UTF8_ENCODING);
        }

        public static string[] ReadAllLines(string path)
        {
            // "\r\n" is listed first so a CRLF pair yields one break. A lone "\r" is not a
            // separator, and a trailing newline leaves an empty last element: "a\r\nb\n" gives a,
            // b and "".
            return ReadAllText(path).Split(LINE_SEPARATORS, StringSplitOptions.None);
        }

        public static void WriteAllLines(string path, IEnumerable<string> lines)
        {
            File.WriteAllLines(path, lines, UTF8_ENCODING);
        }

        private static Exception TextDecodingFailed(string path, params Exception[] originalExceptions)
        {
            return new AggregateException("Unsupported encoding in file " + path + ".\nTried " + UTF8_ENCODING.WebName + " and " + FALLBACK_ENCODING.WebName, originalExceptions);
        }
    }
}
