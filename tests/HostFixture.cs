/*
 * Runs one service process for the whole test run, shared by every class in the "host" collection.
 * Parallelization is off, so tests reach that process and its folders one at a time. The
 * constructor copies the site into a fresh temporary folder and rewrites Web.config so the data
 * folders and the SQLite database lie there. It then launches start.sh on a free loopback port and
 * polls the WSDL until the host answers. Dispose stops the process and deletes the folder.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using WcfService1TestUploader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WcfService1TestUploader.Tests
{
    // Starts the service once for the run the way start.sh does, on a copy of the built site whose
    // data folders and database lie in a temporary folder.
    public class HostFixture : IDisposable
    {
        public const string User = "wdriveuser";
        public const string Password = "wdrive-password";
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "wDriveTests-" + Guid.NewGuid().ToString("N"));
        public readonly string Site;
        public readonly string AppKey;
        public readonly IService1 Client;
        private readonly Process host;

        public HostFixture() : this(null) { }

        /// <summary>
        /// A non-null loginDomain replaces the LOGINDOMAIN setting before the start; null keeps the
        /// site's own value.
        /// </summary>
        internal HostFixture(string loginDomain)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "start.sh")))
            {
                // BaseDirectory ends in a slash, and GetDirectoryName of such a path returns the
                // same folder, so the slash is trimmed to climb one level per pass.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Site = Path.Combine(Temp, "site");
            Copy(Path.Combine(root, "src", "WcfService1TestUploader"), Site);
            File.WriteAllText(Path.Combine(Site, "SessionVars.config"), "username=\nstrSourcePath=\nstrSyncPath=\nstrToCompress=\nstrToZipFiles=\n");
            foreach (string folder in new[] { "strSourcePath", "strSyncPath", "strToCompress", "strToZipFiles" })
            {
                // Each setting ends in a slash because the user's name is appended straight after
                // it, as in Folder.
                SetAppSetting(folder, Path.Combine(Temp, folder) + "/");
            }
            // Only this exact path is swapped; a connection string that does not hold it is left
            // as it is.
            SetAppSetting("sqlConn", GetAppSetting("sqlConn").Replace("/tmp/wDrive/wDrive.sqlite", Path.Combine(Temp, "wDrive.sqlite")));
            if (loginDomain != null)
            {
                SetAppSetting("LOGINDOMAIN", loginDomain);
            }
            AppKey = GetAppSetting("appKEY");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; the listener is stopped so that start.sh
            // can bind it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["NO_BUILD"] = "1";
            start.EnvironmentVariables["SITE"] = Site;
            start.EnvironmentVariables["PORT"] = port.ToString();
            host = Process.Start(start);
            // Standard output is redirected, so it is read and discarded; a pipe that nobody reads
            // can fill up and stall the host.
            host.OutputDataReceived += (sender, e) => { };
            host.BeginOutputReadLine();

            string url = "http://127.0.0.1:" + port + "/Service1.svc";
            // Polls once a second. While i is below 120, a WebException means the host is not up
            // yet. At i = 120 the filter fails, so the exception escapes after about two minutes.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (WebClient web = new WebClient()) { web.DownloadString(url + "?wsdl"); }
                    break;
                }
                catch (WebException) when (i < 120)
                {
                    Thread.Sleep(1000);
                }
            }
            // Large byte arrays travel in both directions, so the message size, array length and
            // send timeout are raised well above the defaults.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, SendTimeout = TimeSpan.FromMinutes(10) };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            Client = new ChannelFactory<IService1>(binding, new EndpointAddress(url)).CreateChannel();
        }

        public string Folder(string setting)
        {
            return Path.Combine(Temp, setting, User) + "/";
        }

        public void LogIn()
        {
            Assert.True(Client.AuthenticateUserAgainstActiveDirectory(AppKey, User, Password, ""));
        }

        public string GetAppSetting(string key)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Site, "Web.config"));
            // A key that is not in appSettings makes the node null, and GetAttribute then throws
            // NullReferenceException.
            return ((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']")).GetAttribute("value");
        }

        // Only before the start: Mono's host does not survive a change of its Web.config.
        public void SetAppSetting(string key, string value)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Site, "Web.config"));
            ((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']")).SetAttribute("value", value);
            config.Save(Path.Combine(Site, "Web.config"));
        }

        public void Sql(string sql, string otpSecretCode)
        {
            // Opens a new connection from the site's current sqlConn on each call and binds both
            // parameters to every statement.
            using (SQLiteConnection conn = new SQLiteConnection(GetAppSetting("sqlConn")))
            {
                conn.Open();
                SQLiteCommand comm = new SQLiteCommand(sql, conn);
                comm.Parameters.AddWithValue("@userName", User);
                comm.Parameters.AddWithValue("@otpSecretCode", otpSecretCode);
                comm.ExecuteNonQuery();
            }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                if (Path.GetFileName(folder) != "obj")
                {
                    Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
                }
            }
        }

        public void Dispose()
        {
            // kill sends SIGTERM to the host and returns at once, so the fixture waits up to 30
            // seconds for the host to exit before deleting its folder.
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            host.WaitForExit(30000);
            Directory.Delete(Temp, true);
        }
    }

    /// <summary>
    /// Classes marked [Collection("host")] get this one HostFixture injected into their
    /// constructors instead of starting their own.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
