// Plays the host: loads the plugins, starts a round, runs one command a line from stdin, ends the round at the end.
using System;
using RealBackroomsPatch.Example;

var host = new Host();
host.StartRound();
for (string line; (line = Console.ReadLine()) != null;) Console.Write(host.Run(line));
host.EndRound();
