using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace medsvrping.Tests
{

    public class ProgramTests
    {
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/medsvrping.exe"));

        // A lower-case Trac entry over several indented lines and a one-line Tractst entry.
        const string TnsNames = "# comment line\n\ntrac =\n  (DESCRIPTION =\n    (ADDRESS = (PROTOCOL = TCP)(HOST = dbhost)(PORT = 1521))\n    (CONNECT_DATA = (SID = trac))\n  )\nTRACTST=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=DBHOST)(PORT=1521))(CONNECT_DATA=(SID=TRACTST)))\n";

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            string output = Run(Folder(), ".");
            Assert.Equal("Missing argument IP/Servername\nUsage: medsvrping [IP or Servername] [Optional Port] [Optional SSL]\n\n", output);
        }

        [Fact]
        public void ConnectionTestSendsTnsConnectForEachDatabase()
        {
            var run = RunAgainstListener("127.0.0.1", "{0}");
            var sent = run.Packets.ConvertAll(packet => Encoding.ASCII.GetString(packet));
            Assert.Contains("(SID=Trac)", sent[0]);
            Assert.Contains("(SID=Tractst)", sent[1]);
            Assert.All(sent, text => Assert.Contains("(PROTOCOL=TCP)", text));
            Assert.StartsWith("ORA-", LineAfter(run.Output, "Testing Trac database connection for 127.0.0.1 on Port " + run.Port));
            Assert.StartsWith("ORA-", LineAfter(run.Output, "Testing Tractst database connection for 127.0.0.1 on Port " + run.Port));
        }

        [Fact]
        public void SslArgumentTrimsBracketsAndStartsTls()
        {
            var run = RunAgainstListener("[127.0.0.1],", "[{0}],", "ssl");
            Assert.StartsWith("ORA-", LineAfter(run.Output, "Testing Trac database connection for 127.0.0.1 on Port " + run.Port + " using SSL/TLS"));
            Assert.All(run.Packets, packet => Assert.Equal(0x16, packet[0]));
        }

        [Fact]
        public void LookupPrintsBothEntriesThenTestsConnections()
        {
            string port = ClosedPort();
            string output = Run(Folder(TnsNames), ".", "127.0.0.1", port);
            Assert.Equal("(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=DBHOST)(PORT=1521))(CONNECT_DATA=(SID=TRAC)))", LineAfter(output, "TNSNames.ora contents for Trac"));
            Assert.Equal("(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=DBHOST)(PORT=1521))(CONNECT_DATA=(SID=TRACTST)))", LineAfter(output, "TNSNames.ora contents for Tractst"));
            Assert.StartsWith("ORA-", LineAfter(output, "Testing Tractst database connection for 127.0.0.1 on Port " + port));
        }

        [Fact]
        public void LookupRules()
        {
            string port = ClosedPort();
            // An alias that the file lacks.
            string output = Run(Folder("TRAC=(DESCRIPTION=(CONNECT_DATA=(SID=TRAC)))\n"), ".", "127.0.0.1", port);
            Assert.Equal("Tns value not found in tnsnames.ora", LineAfter(output, "TNSNames.ora contents for Tractst"));
            // TNS_ADMIN naming a folder that does not exist.
            output = Run(Folder(TnsNames), "./MISSING", "127.0.0.1", port);
            Assert.Equal("TNS_ADMIN path not exists", LineAfter(output, "TNSNames.ora contents for Trac"));
            // TNS_ADMIN unset: the program's own folder is read, not the current one.
            output = Run(Folder(TnsNames), null, "127.0.0.1", port);
            Assert.StartsWith("TNS_ADMIN variable not set\n", output);
            Assert.Equal("Tnsnames.ora not found", LineAfter(output, "TNSNames.ora contents for Trac"));
            // Of a repeated alias the first entry is kept, a line with no alias is skipped, and the
            // connections are still tested.
            output = Run(Folder("TRAC=(A=1)\nTRAC=(A=2)\n(A=3)\n"), ".", "127.0.0.1", port);
            Assert.Equal("(A=1)", LineAfter(output, "TNSNames.ora contents for Trac"));
            Assert.StartsWith("ORA-", LineAfter(output, "Testing Tractst database connection for 127.0.0.1 on Port " + port));
        }

        // Runs medsvrping under mono in the folder given, as a user does, and returns what it
        // printed. A null tnsAdmin leaves TNS_ADMIN unset.
        static string Run(string folder, string tnsAdmin, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Exe);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment.Remove("TNS_ADMIN");
            if (tnsAdmin != null)
            {
                info.Environment["TNS_ADMIN"] = tnsAdmin;
            }
            using (var process = Process.Start(info))
            {
                // Under Mono the driver's pool thread may fail on shutdown; stderr is read and left.
                _ = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Runs medsvrping against the test's own listener on 127.0.0.1, with {0} in the
        // arguments standing for its port, and returns the first packet of each connection.
        static (string Output, List<byte[]> Packets, int Port) RunAgainstListener(params string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                var packets = Task.Run(() => Listen(listener, 2));
                string output = Run(Folder(), ".", Array.ConvertAll(args, arg => string.Format(arg, port)));
                Assert.True(packets.Wait(TimeSpan.FromSeconds(30)), "the driver did not connect twice");
                return (output, packets.Result, port);
            }
            finally
            {
                listener.Stop();
            }
        }

        // Takes the Oracle listener's place: accepts each connection, reads what arrives, then
        // closes it.
        static List<byte[]> Listen(TcpListener listener, int count)
        {
            var packets = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    var buffer = new byte[8192];
                    int total = stream.Read(buffer, 0, buffer.Length);
                    int read = total;
                    // A TNS packet starts with its length; of a TLS record (0x16) the first byte is enough.
                    while (read > 0 && buffer[0] != 0x16 && total < ((buffer[0] << 8) | buffer[1]))
                    {
                        read = stream.Read(buffer, total, buffer.Length - total);
                        total += read;
                    }
                    packets.Add(buffer[..total]);
                }
            }
            return packets;
        }

        // The line printed right after the one given, which must be there.
        static string LineAfter(string output, string line)
        {
            var lines = output.Split('\n');
            int index = Array.IndexOf(lines, line);
            Assert.True(index >= 0, "missing line: " + line + "\n" + output);
            return lines[index + 1];
        }

        // A new empty folder, holding a tnsnames.ora with the text given, if any.
        static string Folder(string tnsnames = null)
        {
            string folder = Directory.CreateTempSubdirectory("medsvrping").FullName;
            if (tnsnames != null)
            {
                File.WriteAllText(Path.Combine(folder, "tnsnames.ora"), tnsnames);
            }
            return folder;
        }

        // A port on 127.0.0.1 where nothing listens.
        static string ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }
    }
}
