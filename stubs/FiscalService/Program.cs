// Starts the fiscal service stand-in on http://localhost:8524/ (the default of urlEndPoint), or on the
// address given as the first argument, until stopped. A second argument is the bearer token it requires.
using System;
using System.Threading;
using FiscalService;

var address = args.Length > 0 ? args[0] : "http://localhost:8524/";
using var server = new FiscalServer(address, args.Length > 1 ? args[1] : null);
server.Start();
Console.WriteLine("Fiscal service stand-in listening on " + address);
Thread.Sleep(Timeout.Infinite);
