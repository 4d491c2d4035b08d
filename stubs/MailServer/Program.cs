// Stand-in for the mail server that the plug-in sends its e-mail alerts through: an SMTP server on
// 127.0.0.1, on the SmtpServer package, that accepts a logon on a plain connection and prints each
// mail it receives (envelope sender and recipients, the logon's user name, subject and body).
// Usage: MailServer [port], 2525 by default, the port of stubs/data/alerting.xml.
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace MailServer
{
    public static class MailStub
    {
        /// <summary>Serves until cancelled, handing each mail received, as text, to received. A
        /// logon succeeds where logon(user, password) is true.</summary>
        public static Task Run(int port, Action<string> received, Func<string, string, bool> logon,
            CancellationToken cancellationToken)
        {
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .AllowUnsecureAuthentication(true))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new ReceivedStore(received));
            services.Add(new DelegatingUserAuthenticator(logon));
            return new SmtpServer.SmtpServer(options, services).StartAsync(cancellationToken);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
            Console.WriteLine("Mail server stand-in listening on 127.0.0.1:{0}", port);
            Run(port, Console.WriteLine, (user, password) => true, CancellationToken.None).Wait();
        }
    }

    class ReceivedStore : MessageStore
    {
        private readonly Action<string> received;

        public ReceivedStore(Action<string> received)
        {
            this.received = received;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            MimeMessage message = await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), cancellationToken);
            received(String.Format("MAIL from {0} to {1}, logon {2}\nSubject: {3}\n{4}\n",
                transaction.From.AsAddress(),
                String.Join(", ", transaction.To.Select(to => to.AsAddress())),
                context.Authentication.IsAuthenticated ? context.Authentication.User : "(none)",
                message.Subject,
                message.HtmlBody ?? message.TextBody));
            return SmtpResponse.Ok;
        }
    }
}
