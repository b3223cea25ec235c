// Stand-in: a small SMTP server for this machine, in place of the real mail server that
// ContactController and Access.New send through. It listens on 127.0.0.1, speaks EHLO,
// STARTTLS (self-signed certificate for localhost, written out as PEM for SSL_CERT_FILE),
// AUTH LOGIN/PLAIN, MAIL, RCPT, DATA and QUIT, and writes each message it receives to a folder.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SmtpStandIn
{
    public class SmtpServer
    {
        private readonly TcpListener Listener;
        private readonly string Folder;
        private readonly X509Certificate2 Certificate;

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public SmtpServer(int port, string folder, string certificatePem)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(certificatePem, Certificate.ExportCertificatePem() + "\n");
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
        }

        public async Task Run()
        {
            while (true)
            {
                TcpClient client = await Listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Session(client));
            }
        }

        private async Task Session(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                bool secure = false, authenticated = false;
                string from = null;
                var recipients = new List<string>();
                await writer.WriteLineAsync("220 localhost SMTP stand-in");
                while (await reader.ReadLineAsync() is string line)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    string argument = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                    switch (verb)
                    {
                        case "EHLO":
                            await writer.WriteLineAsync("250-localhost");
                            await writer.WriteLineAsync(secure ? "250 AUTH LOGIN PLAIN" : "250 STARTTLS");
                            break;
                        case "HELO":
                            await writer.WriteLineAsync("250 localhost");
                            break;
                        case "STARTTLS":
                            await writer.WriteLineAsync("220 Ready to start TLS");
                            var ssl = new SslStream(stream);
                            await ssl.AuthenticateAsServerAsync(Certificate);
                            stream = ssl;
                            reader = new StreamReader(stream, Encoding.ASCII);
                            writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                            secure = true;
                            break;
                        case "AUTH":
                            if (!secure)
                            {
                                await writer.WriteLineAsync("530 Must issue a STARTTLS command first");
                                break;
                            }
                            string[] parts = argument.Split(' ');
                            if (parts[0].ToUpperInvariant() == "LOGIN")
                            {
                                if (parts.Length < 2)
                                {
                                    await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                                    await reader.ReadLineAsync();
                                }
                                await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                                await reader.ReadLineAsync();
                            }
                            else if (parts[0].ToUpperInvariant() != "PLAIN" || parts.Length < 2)
                            {
                                await writer.WriteLineAsync("504 Unrecognized authentication type");
                                break;
                            }
                            // Any credentials pass: LOGIN replies are read and discarded and a
                            // PLAIN argument is never decoded, whereas a real SMTP server checks
                            // them and answers 535 when they do not match.
                            authenticated = true;
                            await writer.WriteLineAsync("235 Authentication successful");
                            break;
                        case "MAIL":
                            if (!authenticated)
                            {
                                await writer.WriteLineAsync("530 Authentication required");
                                break;
                            }
                            from = argument.Substring(argument.IndexOf(':') + 1).Trim();
                            recipients.Clear();
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "RCPT":
                            // RCPT is taken without authentication, a prior MAIL or any address
                            // check, where a real server answers 503 to RCPT before MAIL and may
                            // refuse unknown recipients.
                            recipients.Add(argument.Substring(argument.IndexOf(':') + 1).Trim());
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "DATA":
                            if (from == null || recipients.Count == 0)
                            {
                                await writer.WriteLineAsync("503 Bad sequence of commands");
                                break;
                            }
                            await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                            var message = new StringBuilder();
                            message.Append("X-Envelope-From: " + from + "\r\n");
                            message.Append("X-Envelope-To: " + string.Join(", ", recipients) + "\r\n");
                            while (await reader.ReadLineAsync() is string data && data != ".")
                            {
                                message.Append((data.StartsWith("..") ? data.Substring(1) : data) + "\r\n");
                            }
                            string file = Path.Combine(Folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
                            await File.WriteAllTextAsync(file, message.ToString());
                            from = null;
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "RSET":
                            from = null;
                            recipients.Clear();
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "NOOP":
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "QUIT":
                            await writer.WriteLineAsync("221 Bye");
                            return;
                        default:
                            await writer.WriteLineAsync("500 Command not recognized");
                            break;
                    }
                }
            }
        }
    }
}
