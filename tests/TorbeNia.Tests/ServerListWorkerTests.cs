/*
 * Checks that ServerListWorker downloads the list from ServerListUri and loads its entries into
 * ServerCollection.LoadedServerCollectionList in file order. It also checks that the downloaded
 * bytes are saved unchanged as servers.xml.
 */
using System.Text;

namespace TorbeNia.Tests
{
    public class ServerListWorkerTests : ServerTest
    {
        [Fact]
        public async Task LoadsTheServersInOrderAndSavesTheList()
        {
            byte[] servers = Encoding.UTF8.GetBytes(
                "<ServerList>"
                + "<ServerCollection Name=\"Sirius\" Key=\"SI\" News=\"http://news/si\" ForumUrl=\"http://forum/si?threads/\" />"
                + "<ServerCollection Name=\"Castor\" Key=\"CS\" News=\"http://news/cs\" ForumUrl=\"http://forum/cs?threads/\" />"
                + "<ServerCollection />"
                + "</ServerList>");
            Server.Files["/servers.xml"] = servers;
            WriteConfiguration(("ServerListUri", Server.Url + "servers.xml"));
            var completed = new TaskCompletionSource<Exception>();
            var worker = new ServerListWorker();
            // RunWorkerCompleted hands over e.Error, so the task gives null on success and the
            // exception otherwise.
            worker.RunWorkerCompleted += (sender, e) => completed.SetResult(e.Error);

            worker.RunWorkerAsync();

            // The 30 second limit turns a stalled download into a failed test rather than a hang.
            Assert.Null(await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            var list = ServerCollection.LoadedServerCollectionList;
            Assert.Equal(new[] { "Sirius", "Castor", "Server 3" }, list.Select(s => s.Name));
            Assert.Equal(new[] { "SI", "CS", "main" }, list.Select(s => s.Key));
            Assert.Equal("http://news/cs", list[1].News);
            // The path and query inside ForumUrl are kept as written.
            Assert.Equal("http://forum/cs?threads/", list[1].ForumUrl);
            Assert.Equal(servers, File.ReadAllBytes(@".\servers.xml"));
        }
    }
}
