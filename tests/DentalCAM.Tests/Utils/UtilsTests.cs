/*
 * Exercises the shared utilities through their public calls: message dispatch, an array indexed
 * from arbitrary lower bounds, the text and XML file helpers, and path conversion. The mediator
 * tests share one process-wide registry, so each test uses its own message names to keep their
 * handlers apart. The file tests write into a temporary folder and read the result back through
 * the same helpers or straight from disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DentalCAM.Utils;
using Xunit;

namespace DentalCAM.Tests.Utils
{
    public class MediatorTests
    {
        [Fact]
        public void SendRunsHandlersInOrderAndReturnsTheFirstFunctionResult()
        {
            var log = new List<string>();
            // Registered on Mediator.Instance but sent through Minidiator: the test expects both
            // to reach the same handlers.
            Mediator.Instance.Register("UtilsTest.Send", (System.Action<dynamic>)(a => log.Add("action " + a)));
            Mediator.Instance.Register("UtilsTest.Send", (System.Func<dynamic, dynamic>)(a => { log.Add("first"); return a * 2; }));
            Mediator.Instance.Register("UtilsTest.Send", (System.Func<dynamic, dynamic>)(a => { log.Add("second"); return 0; }));

            // Handlers run in registration order: the action logs, the first function returns 21 *
            // 2 = 42, and the second never runs, so Send stops at the first function result.
            Assert.Equal(42, (int)Minidiator.Send("UtilsTest.Send", 21));
            Assert.Equal(new[] { "action 21", "first" }, log);
            // A message with no handlers yields null.
            Assert.Null(Minidiator.Send("UtilsTest.Nobody"));
        }

        [Fact]
        public void UnregisterRemovesOnlyTheLastHandler()
        {
            var log = new List<string>();
            Minidiator.Register("UtilsTest.Unregister", (System.Action<object>)(a => log.Add("1")));
            Minidiator.Register("UtilsTest.Unregister", (System.Action<object>)(a => log.Add("2")));
            // Only the handler registered last goes, so the send afterwards logs just "1".
            Minidiator.Unregister("UtilsTest.Unregister");
            Minidiator.Send("UtilsTest.Unregister");
            Assert.Equal(new[] { "1" }, log);
        }

        [Fact]
        public async Task SendTaskReturnsTheResultOfAnAsyncHandlerRegisteredThroughMinidiator()
        {
            Minidiator.Register("UtilsTest.SendTask", async parameter => { await Task.Yield(); return (int)parameter + 1; });
            // SendTask awaits the async handler, giving 7 + 1 = 8.
            Assert.Equal(8, await Minidiator.SendTask("UtilsTest.SendTask", 7));
        }
    }

    public class OffsetArrayTests
    {
        [Fact]
        public void IndexesFromArbitraryBounds()
        {
            // Bounds are -2..3 on the first axis and 5..7 on the second, as the bound checks below
            // confirm.
            var grid = new OffsetArray<Box>(-2, 3, 5, 7);
            grid[-2, 5].Value = 1;
            grid[3, 7].Value = 2;
            Assert.Equal(1, grid[-2, 5].Value);
            Assert.Equal(2, grid[3, 7].Value);
            // The untouched cell [0, 6] already holds a Box with Value 0.
            Assert.Equal(0, grid[0, 6].Value);
            Assert.Equal(new[] { -2, 5, 3, 7, 4, 8 }, new[] { grid.GetLowerBound(0), grid.GetLowerBound(1), grid.GetUpperBound(0), grid.GetUpperBound(1), grid.GetLength(0), grid.GetLength(1) });
            // Bounds are inclusive: (-2, 7) is a corner, while -3 lies below the first axis and 8
            // above the second.
            Assert.True(grid.ContainsPoint(-2, 7));
            Assert.False(grid.ContainsPoint(-3, 6));
            Assert.False(grid.ContainsPoint(0, 8));

            // With two arguments the array has a single axis starting at -3.
            var line = new OffsetArray<Box>(-3, 1);
            line[-3].Value = 5;
            Assert.Equal(5, line[-3].Value);
            Assert.Equal(-3, line.GetLowerBound(0));
        }

        public class Box { public int Value; }
    }

    public class TextFileTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("utils").FullName;

        [Fact]
        public void XmlWriterEscapesContentAndAttributesButKeepsMarkup()
        {
            string file = Path.Combine(folder, "escape.xml");
            using (var writer = IOStreamHelper.CreateXMLWriter(file))
            {
                writer.WriteLine("<?xml version=\"1.0\"?>");
                writer.WriteLine("  <part name=\"A & B < C\">");
                writer.WriteLine("    <note>Tom & Jerry < 3</note>");
                writer.WriteLine("  </part>");
            }
            // Text and attribute values get & and < escaped while tags and the declaration pass
            // through; the trailing empty string comes from the last line break.
            Assert.Equal(new[] { "<?xml version=\"1.0\"?>", "  <part name=\"A &amp; B &lt; C\">", "    <note>Tom &amp; Jerry &lt; 3</note>", "  </part>", "" },
                IOStreamHelper.ReadAllLines(file));
        }

        [Fact]
        public void XmlWriterKeepsTextWithGreaterThanAndAttributeValuesWithEquals()
        {
            string file = Path.Combine(folder, "inline.xml");
            using (var writer = IOStreamHelper.CreateXMLWriter(file))
            {
                writer.WriteLine("<note>a > b</note>");
                // The equals signs inside the quoted value stay part of it and only its & is
                // escaped; the > in the text above becomes &gt;.
                writer.WriteLine("<link href=\"http://host/?a=1&b=2\" slot=\"1\"/>");
            }
            Assert.Equal(new[] { "<note>a &gt; b</note>", "<link href=\"http://host/?a=1&amp;b=2\" slot=\"1\"/>", "" },
                IOStreamHelper.ReadAllLines(file));
        }

        [Fact]
        public void ReadsAWindows1252FileAndRewritesItAsUtf8()
        {
            string file = Path.Combine(folder, "ansi.txt");
            File.WriteAllBytes(file, new byte[] { (byte)'M', 0xE4, (byte)'h', (byte)'e' });

            // The bytes are not UTF-8; reading returns the text and, as the next assertion shows,
            // writes the file back as UTF-8, which CreateReader then reads.
            Assert.Equal("Mähe", IOStreamHelper.ReadAllText(file));
            Assert.Equal(Encoding.UTF8.GetBytes("Mähe"), File.ReadAllBytes(file));
            using (var reader = IOStreamHelper.CreateReader(file))
                Assert.Equal("Mähe", reader.ReadToEnd());
        }

        [Fact]
        public void WritersReplaceALongerFile()
        {
            string file = Path.Combine(folder, "short.txt");
            File.WriteAllText(file, "a much longer old content");
            // The writer truncates, so nothing of the longer old content survives after "new".
            using (var writer = IOStreamHelper.CreateWriter(file))
                writer.Write("new");
            Assert.Equal("new", File.ReadAllText(file));

            using (var writer = IOStreamHelper.CreateXMLWriter(file))
                writer.Write("<a/>");
            // Unlike the plain writer, the XML writer ends a Write with a line break.
            Assert.Equal("<a/>" + System.Environment.NewLine, File.ReadAllText(file));
        }
    }

    public class PathUtilsTests
    {
        [Fact]
        public void ConvertsBetweenRelativeAndAbsolutePaths()
        {
            Assert.Equal(@"C:\Data\jobs\job1\part.stl", PathUtils.MakeAbsolutePath(@"C:\Data\jobs\", @"job1\..\job1\part.stl"));
            Assert.Equal(@"job1\part.stl", PathUtils.MakeRelativePath(@"C:\Data\jobs\", @"job1\part.stl"));
            // A root without a drive does not count as absolute.
            Assert.False(PathUtils.CheckIsPathAbsolute("/tmp/a"));
            // PathEquals ignores letter case and a trailing separator.
            Assert.True("/tmp/a/".PathEquals("/TMP/a"));
        }
    }
}
