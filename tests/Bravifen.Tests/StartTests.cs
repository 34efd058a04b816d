/*
 * Feeds Program.Run four command lines on a fresh service whose tables come only from the start: a
 * signup, an unknown method, an argument list missing its closing bracket, and a lookup of the
 * profile just created. It checks that each line gets exactly one answer line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Bravifen.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesTheSchemaAndAnswersOneCommandALine()
        {
            TestDb db = new TestDb(false);
            Bravifen oService = db.Start();
            StringWriter output = new StringWriter();
            Program.Run(oService, new StringReader(
                "MAKE_USER_SIGNUP [{\"First\":\"Ann\",\"Email\":\"ann@example.com\",\"Phone\":\"555\",\"Country\":\"IN\"}]\n" +
                "NO_SUCH_METHOD []\n" +
                "GET_USER_INFO [1\n" +
                "GET_USER_INFO [1]\n"), output);

            string[] lines = output.ToString().Split('\n').Where(l => l.Length > 0).ToArray();
            Assert.Equal(4, lines.Length);
            Assert.Contains("\"Profile\":1", lines[0]);
            Assert.Contains("\"error\"", lines[1]);
            Assert.Contains("\"error\"", lines[2]);
            Assert.Contains("\"Email\":\"ann@example.com\"", lines[3]);
        }
    }
}
