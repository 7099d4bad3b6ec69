// Plays the host agent's part: loads a profile and a detail list, starts one job, prints its result.
// dotnet run --project example -- declassify|reclassify <profile.xml> <details.xml>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DDCExchangeMB;
using XMLManager;

public static class Program
{
    public static int Main(string[] args)
    {
        // Anything other than exactly three arguments with the first naming a job prints usage and
        // exits with 2, before any file is opened.
        if (args.Length != 3 || (args[0] != "declassify" && args[0] != "reclassify"))
        {
            Console.Error.WriteLine("usage: declassify|reclassify <profile.xml> <details.xml>");
            return 2;
        }
        Profile profile = Load<Profile>(args[1]);
        // The engine is given the folder of the assembly that holds DDCExchange, not the working
        // directory.
        string dllPath = Path.GetDirectoryName(typeof(DDCExchange).Assembly.Location);
        DDCExchange job;
        if (args[0] == "declassify")
        {
            ExchDeclassification declassification = new ExchDeclassification();
            declassification.StartDeclassification(profile, Load<List<ExchDeclassificationDetail>>(args[2]), dllPath);
            job = declassification;
        }
        else
        {
            ExchReclassification reclassification = new ExchReclassification();
            reclassification.StartReclassification(profile, Load<List<ExchReclassificationDetail>>(args[2]), dllPath);
            job = reclassification;
        }
        // Main returns 0 once the start returns, so a failed job shows only in ErrorString, which
        // starts as an empty string.
        Console.WriteLine("ErrorString: " + job.ErrorString);
        return 0;
    }

    /// <summary>
    /// Deserialises the whole file as T; a missing file or XML that doesn't fit T throws straight
    /// out of Main, since nothing here catches it.
    /// </summary>
    private static T Load<T>(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
