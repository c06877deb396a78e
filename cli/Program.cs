/*
 * Runs one command-line verb. Main maps the verb to a type; a type with a static Run(string[])
 * gets the raw arguments and returns the exit code itself. Otherwise the --name options become a
 * dictionary of normalized keys, a job object is built from an optional --job file and then
 * overridden by each remaining option, and the static Run that takes that job is found by
 * reflection and invoked, with its other parameters filled from the options. Print then writes out
 * the outcome's plain members. The verb "cut" takes its own path through Workspace, CutPipeline
 * and Verifier.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Cytaren.Ops;

namespace Cytaren.Cli;

/// <summary>
/// cytaren VERB [--job FILE.json] [--name value]... : builds the verb's job, runs its runner with a log
/// that prints, prints the outcome. Exits 0, 1 on a job's error, 2 on a usage error.
/// </summary>
public static class Program
{
    // The job class of each verb (its runner is the static Run that takes it), or the runner class
    // itself where Run takes plain arguments.
    static readonly Dictionary<string, Type> Verbs = new()
    {
        ["hollow"] = typeof(HollowJob), ["flexi"] = typeof(FlexiJob), ["repair"] = typeof(RepairJob),
        ["boolean"] = typeof(BooleanJob), ["charm"] = typeof(CharmJob), ["colorparts"] = typeof(ColorPartsJob),
        ["fill"] = typeof(FillJob), ["make"] = typeof(MakeJob), ["paint"] = typeof(PaintJob),
        ["remap"] = typeof(RemapJob), ["quote"] = typeof(QuoteJob), ["rescue"] = typeof(RescueJob),
        ["resize"] = typeof(ResizeJob), ["specks"] = typeof(SpeckJob), ["strings"] = typeof(StringJob),
        ["generate"] = typeof(GenerateJob), ["suspend"] = typeof(SuspendTextJob), ["text"] = typeof(TextPaintJob),
        ["thin"] = typeof(ThinWallJob), ["cut"] = typeof(JobSettings),
        ["analyze"] = typeof(Analyze), ["portable"] = typeof(Portable), ["recolor"] = typeof(Recolor),
        ["transplant"] = typeof(Transplant),
        ["montage"] = typeof(Montage), ["platespace"] = typeof(PlateSpace), ["paintverify"] = typeof(PaintVerify),
    };

    /// <summary>
    /// Errors in the command line itself, which Main maps to exit code 2.
    /// </summary>
    sealed class UsageException(string m) : Exception(m);

    public static int Main(string[] args)
    {
        // The verb is matched case-insensitively.
        if (args.Length == 0 || !Verbs.TryGetValue(args[0].ToLowerInvariant(), out var type))
        {
            Console.Error.WriteLine("usage: cytaren VERB [--job FILE.json] [--name value]...");
            Console.Error.WriteLine("verbs: " + string.Join(" ", Verbs.Keys));
            return 2;
        }
        try
        {
            // Such a runner receives the whole args array, verb included, and its return value is
            // the exit code.
            if (type.GetMethod("Run", [typeof(string[])]) is { } raw) return (int)raw.Invoke(null, [args])!;
            var opts = Options(args);
            object? outcome = type == typeof(JobSettings) ? Cut(opts) : RunJob(type, opts);
            Print(outcome);
            return 0;
        }
        catch (UsageException e) { Console.Error.WriteLine(e.Message); return 2; }
        catch (Exception e)
        {
            // Invoke wraps a runner's exception in TargetInvocationException, so the inner one is
            // unwrapped to print the runner's own message.
            if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    static void Log(string line) => Console.WriteLine(line);

    /// <summary>
    /// Each --name takes the next argument as its value unless that argument also starts with "--",
    /// in which case the value is null, a bare flag. For example, "--thicken-to-mm 0.8 --solid"
    /// gives {thickentomm: "0.8", solid: null}. A repeated name keeps its last value.
    /// </summary>
    static Dictionary<string, string?> Options(string[] args)
    {
        var o = new Dictionary<string, string?>();
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) throw new UsageException("expected --name, got " + args[i]);
            string key = Key(args[i][2..]);
            o[key] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : null;
        }
        return o;
    }

    /// <summary>
    /// --thicken-to-mm, --thicken_to_mm and --ThickenToMm all normalize to "thickentomm", the same
    /// key as the member ThickenToMm.
    /// </summary>
    static string Key(string name) => name.Replace("-", "").Replace("_", "").ToLowerInvariant();

    // cut: the ScaleCut job, run as the app's Build runs it (a preview when it names no output).
    static object Cut(Dictionary<string, string?> opts)
    {
        var js = (JobSettings)Job(typeof(JobSettings), opts);
        var ws = Workspace.Open(js.SourcePath, Log, js.ObjectsAsPlaced);
        js.SyncObjects(ws);
        // An empty output path runs a preview into a temporary folder without writing output.
        bool write = js.OutputPath != "";
        string dir = Path.Combine(Path.GetTempPath(), "cytaren-preview");
        var res = CutPipeline.Run(ws, js, dir, write, Log, null, CancellationToken.None, new RunOptions());
        // open edges the model already had are notes, as the app's check takes them
        var inherited = res.Pieces.Where(p => p.InheritedOpenEdges > 0).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.Max(p => p.InheritedOpenEdges));
        if (write && js.VerifyAfterBuild)
            foreach (string file in res.OutputPaths)
                if (Verifier.Run(file, js, Log, inherited).Errors > 0) throw new Exception("the check found problems in " + file);
        return res;
    }

    static object? RunJob(Type type, Dictionary<string, string?> opts)
    {
        MethodInfo run;
        object? job = null;
        // A static class reflects as both abstract and sealed; its Run takes plain arguments, all
        // filled from the options.
        if (type.IsAbstract && type.IsSealed) run = type.GetMethod("Run")!; // a static runner taking plain arguments
        else
        {
            // Searches every public static method named Run in the assembly holding Quote and
            // takes the first whose first parameter is the job type.
            run = typeof(Quote).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .First(m => m.Name == "Run" && m.GetParameters() is [var p, ..] && p.ParameterType == type);
            job = Job(type, opts);
        }
        var args = run.GetParameters().Select(p => p.ParameterType == type ? job : Argument(p, opts)).ToArray();
        return run.Invoke(null, args);
    }

    static object Job(Type type, Dictionary<string, string?> opts)
    {
        object job;
        // --job is removed so it is not treated as a setting. The file is read through the type's
        // Load(path), else FromJson(text), else plain JSON that matches names case-insensitively,
        // includes fields and reads enums by name.
        if (opts.Remove("job", out var file))
        {
            if (file == null) throw new UsageException("--job needs a file");
            job = type.GetMethod("Load", BindingFlags.Public | BindingFlags.Static, [typeof(string)]) is { } load
                ? load.Invoke(null, [file])!
                : type.GetMethod("FromJson", BindingFlags.Public | BindingFlags.Static, [typeof(string)]) is { } from
                    ? from.Invoke(null, [File.ReadAllText(file)])!
                    : JsonSerializer.Deserialize(File.ReadAllText(file), type,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } })!;
        }
        else job = Activator.CreateInstance(type)!;
        foreach (var (key, value) in opts)
        {
            var members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m is PropertyInfo { CanWrite: true } or FieldInfo { IsInitOnly: false })
                .Where(m => Key(m.Name).StartsWith(key)).ToList();
            // An exact key wins; otherwise the first member whose key starts with the option's key
            // is used, so --nozzle sets NozzleMm.
            var member = members.FirstOrDefault(m => Key(m.Name) == key) ?? members.FirstOrDefault()
                ?? throw new UsageException($"{type.Name} has no setting --{key}");
            if (member is PropertyInfo p) p.SetValue(job, Convert(value, p.PropertyType, key));
            else ((FieldInfo)member).SetValue(job, Convert(value, ((FieldInfo)member).FieldType, key));
        }
        return job;
    }

    static object? Argument(ParameterInfo p, Dictionary<string, string?> opts)
    {
        if (p.ParameterType == typeof(Action<string>)) return (Action<string>)Log;
        if (p.ParameterType == typeof(CancellationToken)) return CancellationToken.None;
        // Here the match goes the other way: the parameter's key must equal or start with an
        // option's key.
        var key = opts.Keys.FirstOrDefault(k => Key(p.Name!) == k) ?? opts.Keys.FirstOrDefault(k => Key(p.Name!).StartsWith(k));
        if (key != null) return Convert(opts[key], p.ParameterType, key);
        if (p.HasDefaultValue) return p.DefaultValue;
        // A string parameter without an option or a default is a usage error. Other value types
        // get their default value, and reference types get null.
        if (p.ParameterType == typeof(string)) throw new UsageException("missing --" + p.Name);
        return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
    }

    static object? Convert(string? value, Type t, string key)
    {
        // Nullable types are unwrapped so that double? parses as double.
        t = Nullable.GetUnderlyingType(t) ?? t;
        try
        {
            // A bare flag means true; otherwise bool.Parse reads "true" or "false".
            if (t == typeof(bool)) return value == null || bool.Parse(value);
            if (value == null) throw new UsageException("--" + key + " needs a value");
            if (t == typeof(string)) return value;
            if (t.IsEnum) return Enum.Parse(t, value, true);
            // The invariant culture always expects a dot, as in "0.4".
            if (t == typeof(int) || t == typeof(double) || t == typeof(float) || t == typeof(long))
                return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            // Arrays and enumerable generic types are split on commas, and each item is converted
            // by this same method. For example, "--parts a, b" becomes ["a", "b"].
            var item = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : null;
            if (item != null && typeof(IEnumerable).IsAssignableFrom(t))
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item))!;
                foreach (var v in value.Split(',')) list.Add(Convert(v.Trim(), item, key));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(item, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            // Any other type is parsed as JSON text.
            return JsonSerializer.Deserialize(value, t);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or JsonException or OverflowException)
        {
            // A value that fails to parse becomes a usage error naming the option, so it exits 2
            // rather than 1.
            throw new UsageException($"--{key}: '{value}' is not a {t.Name}");
        }
    }

    // What a run gives back worth printing: its plain values and its lists of lines (output path, warnings).
    static void Print(object? outcome)
    {
        if (outcome == null) return;
        var t = outcome.GetType();
        foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(m => m is FieldInfo or PropertyInfo { CanRead: true }))
        {
            if (m is PropertyInfo p && p.GetIndexParameters().Length > 0) continue;
            object? v = m is FieldInfo f ? f.GetValue(outcome) : ((PropertyInfo)m).GetValue(outcome);
            if (v is null) continue;
            if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum)
                Console.WriteLine($"{m.Name}: {System.Convert.ToString(v, CultureInfo.InvariantCulture)}");
            else if (v is IEnumerable<string> lines)
                foreach (var line in lines) Console.WriteLine($"{m.Name}: {line}");
        }
    }
}
