// Stand-in for Prism Launcher, the host program that runs Minecraft; it can't be had here.
// It appends the arguments of each call, as one line, to prism-calls.log beside itself and exits 0.
using System;
using System.IO;
using System.Linq;

static class Program {
 static void Main(string[] args) {
  string line = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
  File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prism-calls.log"), line + "\n");
 }
}
