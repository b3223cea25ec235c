// Stand-in SMTP server: dotnet run --project stubs/SmtpStandIn -- PORT MAILFOLDER CERTIFICATE.pem
var server = new SmtpStandIn.SmtpServer(int.Parse(args[0]), args[1], args[2]);
Console.WriteLine($"SMTP stand-in on 127.0.0.1:{server.Port}, messages in {args[1]}, certificate in {args[2]}");
await server.Run();
