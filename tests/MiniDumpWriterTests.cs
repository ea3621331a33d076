/*
 * Checks that GetTempDir takes its folder from the "tmp" variable, adding a trailing backslash,
 * and throws FileNotFoundException when it is unset. The finally block restores the variable's
 * earlier value.
 */
using System;
using System.IO;
using Xunit;

public class MiniDumpWriterTests
{
    [Fact]
    public void TempDirComesFromTmpVariable()
    {
        string saved = Environment.GetEnvironmentVariable("tmp");
        try
        {
            Environment.SetEnvironmentVariable("tmp", null);
            Assert.Throws<FileNotFoundException>(() => MiniDumpWriter.GetTempDir());

            Environment.SetEnvironmentVariable("tmp", "/var/dumps");
            Assert.Equal("/var/dumps\\", MiniDumpWriter.GetTempDir());
        }
        finally
        {
            Environment.SetEnvironmentVariable("tmp", saved);
        }
    }
}
