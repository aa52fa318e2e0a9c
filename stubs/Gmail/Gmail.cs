// Stand-in for Gmail's SMTP server (smtp.gmail.com, port 587), which can't be reached here.
// Gmail <folder>: listens on port 587 of this machine, offers STARTTLS with a self-signed certificate for localhost
// that it makes when it starts and writes to <folder>/localhost.pem, requires AUTH and refuses an empty password,
// and writes each message it accepts into <folder> as an .eml file.
// Mono's SmtpClient speaks only TLS 1.0: start it with OPENSSL_CONF pointing at the openssl.cnf beside this file.
using System;
using System.Buffers;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Gmail
{
    public class ClsEmlStore : MessageStore
    {
        private readonly string folder;

        public ClsEmlStore(string folder)
        {
            this.folder = folder;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
                                                           ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N") + ".eml");
            await File.WriteAllBytesAsync(file, buffer.ToArray(), cancellationToken);
            Console.WriteLine("Accepted " + file);
            return SmtpResponse.Ok;
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string folder = Directory.CreateDirectory(args[0]).FullName;

            // A subject of its own each start: cert-sync keeps one certificate for each subject
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=localhost, O=Gmail stand-in " + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"),
                                                                key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Path.Combine(folder, "localhost.pem"), certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Port(587)
                                              .Certificate(certificate)
                                              .SupportedSslProtocols(SslProtocols.Tls | SslProtocols.Tls12 | SslProtocols.Tls13)
                                              .AllowUnsecureAuthentication(false)
                                              .AuthenticationRequired(true))
                .Build();
            ServiceProvider services = new ServiceProvider();
            // Any user with a non-empty password is accepted, unlike Gmail, which checks the
            // credentials.
            services.Add(new DelegatingUserAuthenticator((user, password) => !String.IsNullOrEmpty(password)));
            services.Add(new ClsEmlStore(folder));

            Console.WriteLine("Gmail stand-in listening on port 587, writing mail into " + folder);
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }
}
