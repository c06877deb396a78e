using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Xml;

namespace Cytaren.Ops;

/// <summary>A project that can't be opened or used, with a message meant for the user.</summary>
public sealed class ProjectOpenException : Exception
{
    public ProjectOpenException(string message) : base(message) { }
    public ProjectOpenException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Opening a project archive: unpacking it, guarding its XML, counting its plates, and saying what went
/// wrong in words a user can act on.</summary>
public static class ProjectFile
{
    /// <summary>Bambu Studio's command line opens no more plates than this.</summary>
    public const int MaxPlates = 36;

    /// <summary>Unpack the archive into the folder, entries of the same name landing on one file.</summary>
    public static void Unpack(string zipPath, string folder)
    {
        Directory.CreateDirectory(folder);
        ZipFile.ExtractToDirectory(zipPath, folder, overwriteFiles: true);
    }

    /// <summary>Throws when the XML file nests its elements deeper than maxDepth, before anything parses it.</summary>
    public static void CheckNesting(string path, int maxDepth)
    {
        using var r = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        while (r.Read())
            if (r.Depth > maxDepth)
                throw new ProjectOpenException(Path.GetFileName(path) + " nests its elements more than " + maxDepth + " deep, so it is damaged.");
    }

    /// <summary>The plates the project holds (see Quote).</summary>
    public static int PlateCount(string path) => Quote.PlateCount(path);

    public static string TooManyPlates(int plates) =>
        $"this project has {plates} plates: Bambu Studio's command line stops at {MaxPlates}, so it can't slice any of them. Split it into projects of {MaxPlates} plates or fewer";

    /// <summary>The exception an opening failure of the named file is reported as.</summary>
    public static Exception Explain(string name, Exception ex)
    {
        ex = Inner(ex);
        return ex switch
        {
            ProjectOpenException or OperationCanceledException => ex,
            InvalidDataException => new ProjectOpenException(name + " is not a 3MF project, or it is damaged: it can't be unpacked.", ex),
            XmlException => new ProjectOpenException(name + " holds a damaged model file: " + ex.Message, ex),
            JsonException => new ProjectOpenException(name + " holds damaged settings: " + ex.Message, ex),
            UnauthorizedAccessException => new ProjectOpenException(name + " can't be read: access is denied.", ex),
            IOException => new ProjectOpenException(name + " can't be read: " + ex.Message, ex),
            _ => new ProjectOpenException(name + " can't be opened: " + ex.Message, ex),
        };
    }

    /// <summary>The message of an exception in words for the user, without the wrappers around it.</summary>
    public static string PlainMessage(Exception ex) => Inner(ex).Message;

    static Exception Inner(Exception ex)
    {
        while (ex is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;
        return ex;
    }
}
