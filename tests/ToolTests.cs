namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    /// <summary>
    /// The helper tool's command line: LoupeTool.exe, which the build copies beside the tests.
    /// </summary>
    public class ToolTests
    {
        private static Int32 RunTool(String arguments)
        {
            var toolPath = Path.Combine(Path.GetDirectoryName(typeof(ToolTests).Assembly.Location), "LoupeTool.exe");
            using (var process = Process.Start(new ProcessStartInfo(toolPath, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(30000));

                // Elsewhere than Windows an exit code is one byte: -22 comes back as 234.
                return unchecked((SByte)process.ExitCode);
            }
        }

        [Fact]
        public void NoOptionSucceedsAndAnUnknownOptionAnswersInvalidArgument()
        {
            Assert.Equal(0, RunTool(""));
            Assert.Equal(-22, RunTool("-bogus"));
        }
    }
}
