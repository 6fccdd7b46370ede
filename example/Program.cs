/*
 * Runs the script named by the first argument, else example/solo.txt, printing output; a
 * ScriptException exits with code 1.
 */
using System;
using System.IO;
using Example;

string path = args.Length > 0 ? args[0] : Path.Combine("example", "solo.txt");
var session = new Session { Output = Console.WriteLine };
try
{
    session.RunScript(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
    return 0;
}
catch (ScriptException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
