using System;
using System.IO;
using YoutubeExplode;

// Usage: RunFunction script.js name arg...
var function = new JSInterpreter(File.ReadAllText(args[0])).extract_function(args[1]);
Console.WriteLine(function(args[2..], null));
