/*
 * Checks DownloadNewer against files in the stub server's folder. While only receiver-0.5.0.exe
 * and receiver-1.0.0.exe are there, nothing is downloaded. After receiver-9.9.9.exe is added, its
 * bytes must arrive unchanged.
 */
using System.IO;
using Xunit;

namespace ClassBroadcast.Tests
{
    /// <summary>
    /// Tests in the stub collection share one StubServer and do not run in parallel with each
    /// other.
    /// </summary>
    [Collection("stub")]
    public class AutoUpdaterTests
    {
        private readonly StubServer _stub;

        public AutoUpdaterTests(StubServer stub) { _stub = stub; }

        [Fact]
        public void OnlyANewerVersionIsDownloaded_Intact()
        {
            File.WriteAllBytes(Path.Combine(_stub.FilesDir, "receiver-0.5.0.exe"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(_stub.FilesDir, "receiver-1.0.0.exe"), new byte[] { 2 });
            Assert.Null(AutoUpdater.DownloadNewer(_stub.Url));

            // 100000 random bytes from a fixed seed give the same data on every run and make any
            // truncated or altered download fail the comparison.
            byte[] update = new byte[100000];
            new System.Random(1).NextBytes(update);
            File.WriteAllBytes(Path.Combine(_stub.FilesDir, "receiver-9.9.9.exe"), update);
            string path = AutoUpdater.DownloadNewer(_stub.Url);
            Assert.Equal(update, File.ReadAllBytes(path));
        }
    }
}
