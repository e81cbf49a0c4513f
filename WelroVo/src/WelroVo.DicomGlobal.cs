/*
 * Reads two optional files from the executable's directory when the class is first initialised.
 * The config file's lines set public static properties on WelroVo types, store registry-style
 * values through DicomGlobal, or call public static DicomGlobal methods. The activation file's
 * lines run licence operations on DicomLicence. Both files use the same comment markers and the
 * same quoted or hex parameter syntax, which CreateForParseString converts.
 * DicomLogger.StartedFromConfig stays true for the whole run and is reset in the finally block.
 */
#pragma warning disable IDE0022 // Ignore suggestion for expressions /statments
using WelroVo;
using WelroVo.Enums;
using WelroVo.UIDs;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

internal class ConfigurationLoader
{
    /// <summary>
    /// The config file is handled before the activation file, so any settings it makes are already
    /// in place when the licence operations run.
    /// </summary>
    static ConfigurationLoader()
    {
        DicomLogger.StartedFromConfig = true;
        // Every exception from either loader is swallowed here, because an exception escaping a
        // static constructor would make each later use of the type throw
        // TypeInitializationException.
        try
        {
            string configFile = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Config");
            if (File.Exists(configFile))
            {
                LoadLogCommands(configFile);
            }

            string f = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Activation");
            if (File.Exists(f))
            {
                PerformLicensingOperations(f);
            }
        }
        catch
        {
        }
        finally
        {
            DicomLogger.StartedFromConfig = false;
        }
    }

    /// <summary>
    /// The file is read whole, then each line runs in its own try, so a failing line is logged and
    /// the following lines still run.
    /// </summary>
    private static void PerformLicensingOperations(string FileName)
    {
        DicomLogger.LogLicenceMessage("Reading Activation file", FileName);
        string[] Commands = File.ReadAllLines(FileName);
        string CurrentLine;
        int Index;

        for (Index = 0; Index < Commands.Length; Index++)
        {
            try
            {
                CurrentLine = Commands[Index];
                CurrentLine = CurrentLine.Trim();
                // The line is already trimmed, so leading spaces don't hide a comment marker; "//
                // " needs its trailing space, so "//x" is treated as a command.
                if ((CurrentLine == "") || CurrentLine.StartsWith("'") || CurrentLine.StartsWith(";") || CurrentLine.StartsWith("#") ||
                    CurrentLine.StartsWith("// ")) continue;

                // Group 1 is the command name, group 2 captures every parameter except the last,
                // and group 3 the last one. Example: ActivateOnline(a, "b c", d) gives group 2 = a
                // and "b c", group 3 = d, so three parameters. The parameter part is optional, so
                // a bare command gives zero parameters.
                var match = Regex.Match(CurrentLine, @"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");
                if (!match.Success) continue;
                int ParamCount = match.Groups[2].Captures.Count + match.Groups[3].Captures.Count;
                string[] Params = new string[match.Groups[2].Captures.Count + match.Groups[3].Captures.Count];
                for (int i = 0; i < match.Groups[2].Captures.Count; i++)
                {
                    CurrentLine = match.Groups[2].Captures[i].Value;
                    // Converting to string only strips surrounding quotes, so "b c" becomes b c.
                    Params[i] = CreateForParseString(typeof(string), CurrentLine) as string;
                }
                if (match.Groups[3].Captures.Count > 0)
                {
                    Params[match.Groups[2].Captures.Count] = CreateForParseString(typeof(string), match.Groups[3].Captures[0].Value) as string;
                }
                string Command = match.Groups[1].Value;
                string UpperCommand = Command.ToUpper();
                string Result = "";

                // The command name is matched case-insensitively through ToUpper. The count checks
                // below only log an error and the call still goes ahead; if too few parameters
                // were given, indexing Params throws and the per-line catch reports it.
                switch (UpperCommand)
                {
                    case "ACTIVATEONLINE":
                        if (ParamCount != 3)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, "3 parameters needed for Standard online licence activation");
                        }

                        DicomLicence.ActivateOnLine(Params[0], Params[1], Params[2], out Result);
                        break;

                    case "ACTIVATESIGNED":
                        if (ParamCount != 3)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, "3 parameters needed for Signed licence activation");
                        }

                        DicomLicence.ActivateSigned(Params[0], Params[1], Params[2], out Result, default(DateTime));
                        break;

                    case "ACTIVATECONCURRENT":
                        if (ParamCount != 3)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, "3 parameters needed for Concurrent licence activation");
                        }

                        DicomLicence.ActivateConcurrent(Params[0], Params[1], Params[2], out Result);
                        break;

                    case "ACTIVATEOFFLINE":
                        if (ParamCount != 2)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, "2 parameters needed for offline-activation");
                        }

                        DicomLicence.ActivateOffLine(Params[0], Params[1], out Result);
                        break;

                    case "DEACTIVATELICENCES":
                        if (ParamCount != 2)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, "2 parameters needed for offline-activation");
                        }

                        DicomLicence.DeactivateAll(Params[0], Params[1]);
                        Result = "All Licences Deactivated";
                        break;

                    case "DELETEACTIVATIONFILE":
                        // Later lines still run after the file is deleted, because ReadAllLines
                        // already loaded them into Commands.
                        File.Delete(FileName);
                        break;

                    // Ends the whole activation run, skipping every later line, once a current
                    // licence exists and its Expiry is not in the past. Otherwise it falls
                    // through and logs an empty result.
                    case "STOPIFVALIDLICENCE":
                        if (DicomLicence.CurrentLicence != null && DicomLicence.CurrentLicence.LicenceInfo.Expiry >= DateTime.Now)
                        {
                            return;
                        }
                        break;

                    default:
                        DicomLogger.LogMessage(null, LogLevel.ERROR, "Unknown licensing operation : " + Command);
                        // continue skips the result log below, so an unknown command only logs the
                        // error.
                        continue;
                }
                // Every recognised command except a STOPIFVALIDLICENCE that returns reaches this
                // line, including DELETEACTIVATIONFILE with an empty Result.
                DicomLogger.LogMessage(null, LogLevel.WARNING, "Licensing operation result: " + Result);
            }
            catch (Exception x)
            {
                DicomLogger.LogMessage(null, LogLevel.ERROR, "Failed to perform licensing operation : " + x.Message);
            }
        }
    }

    /// <summary>
    /// A line with '=' after its first character is an assignment; a line without one, or starting
    /// with '=', is a method call. After all lines are processed the file is reopened and copied
    /// word for word into the log between marker lines.
    /// </summary>
    private static void LoadLogCommands(string FileName)
    {
        StreamReader reader = new StreamReader(FileName);
        string CommandLine;
        int Index;
        string TypeName;
        string PropertyName;
        Type type;
        object PropertyValue;
        System.Reflection.ParameterInfo[] ParameterList;

        PropertyInfo prop;

        while ((CommandLine = reader.ReadLine()) != null)
        {
            CommandLine = CommandLine.Trim();
            if (CommandLine == "") continue;
            if (CommandLine.StartsWith("'") || CommandLine.StartsWith("#") || CommandLine.StartsWith(";") || CommandLine.StartsWith("// "))
                continue;

            Index = CommandLine.IndexOf('=');
            if (Index > 0)
            {
                string LeftArg = CommandLine.Substring(0, Index).Trim();

                string RightArg = CommandLine.Substring(Index + 1).Trim();

                int FirstDot = LeftArg.IndexOf('.');
                int LastDot = LeftArg.LastIndexOf('.');

                // Only a left side with exactly one dot, and not at the start, names a
                // Type.Property. Example: Log.Level is a property assignment, while Name or A.B.C
                // becomes a registry value.
                if ((FirstDot <= 0) || (FirstDot != LastDot))
                {
                    // A quoted value becomes a string and anything else is parsed as an int. An
                    // unquoted value that isn't an int gives null, so neither setter runs and the
                    // line is ignored with no message.
                    PropertyValue = CreateForParseString(RightArg);
                    if (PropertyValue is int)
                    {
                        DicomGlobal.SetRegWord(LeftArg, (int)PropertyValue);
                    }
                    if (PropertyValue is string)
                    {
                        DicomGlobal.SetRegString(LeftArg, (string)PropertyValue);
                    }
                    continue;
                }

                TypeName = LeftArg.Substring(0, FirstDot);
                PropertyName = LeftArg.Substring(FirstDot + 1);

                // Only one pair of surrounding quotes is removed; a value with only an opening
                // quote keeps the rest as it is.
                if (RightArg.StartsWith("\""))
                {
                    RightArg = RightArg.Substring(1);
                    if (RightArg.EndsWith("\"")) RightArg = RightArg.Substring(0, RightArg.Length - 1);
                }

                // The type lookup ignores case and is limited to the WelroVo namespace in
                // this assembly. An unknown type is skipped silently.
                type = typeof(DicomGlobal).Assembly.GetType("WelroVo." + TypeName, false, true);

                if (type == null) continue;

                try
                {
                    // The property name ignores case, and only public static properties are found.
                    // A property type with no branch below, for example long, is skipped silently.
                    prop = type.GetProperty(PropertyName,
                                                         System.Reflection.BindingFlags.Public |
                                                         System.Reflection.BindingFlags.Static |
                                                         System.Reflection.BindingFlags.IgnoreCase);

                    if (prop == null) continue;

                    if (prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(null, RightArg, null);
                    }
                    else if (prop.PropertyType == typeof(byte))
                    {
                        // A bad or out-of-range number throws here and is logged as a warning by
                        // the catch below.
                        prop.SetValue(null, Byte.Parse(RightArg), null);
                    }
                    else if (prop.PropertyType == typeof(short))
                    {
                        prop.SetValue(null, Int16.Parse(RightArg), null);
                    }
                    else if (prop.PropertyType == typeof(int))
                    {
                        prop.SetValue(null, Int32.Parse(RightArg), null);
                    }
                    else if (prop.PropertyType == typeof(bool))
                    {
                        // Only Y, YES, TRUE, T or 1 give true, in any case. Any other text, such
                        // as ON, sets the property to false.
                        bool Result = (RightArg.ToUpper() == "Y") ||
                                                      (RightArg.ToUpper() == "YES") ||
                                                      (RightArg.ToUpper() == "TRUE") ||
                                                      (RightArg.ToUpper() == "T") ||
                                                      (RightArg.ToUpper() == "1")
                                                        ;

                        prop.SetValue(null, Result, null);
                    }
                    else if (prop.PropertyType.IsEnum)
                    {
                        prop.SetValue(null, Enum.Parse(prop.PropertyType, RightArg, true), null);
                    }
                }
                catch (Exception x)
                {
                    DicomLogger.LogMessage(null, LogLevel.WARNING, "Error setting static property : " + LeftArg + " : " + x.Message);
                }

            }
            else
            {
                // Unlike the activation pattern, the parameter part here is required, so a method
                // name with no parameters doesn't match and the line is skipped.
                var Match = Regex.Match(CommandLine, @"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");
                if (!Match.Success) continue;

                try
                {
                    // ParamCount counts every parameter but the last, so the method must take
                    // ParamCount + 1 parameters.
                    int ParamCount = Match.Groups[2].Captures.Count;
                    object[] Params = new object[Match.Groups[2].Captures.Count + Match.Groups[3].Captures.Count];

                    System.Reflection.MethodInfo MethodDescription = null;
                    System.Reflection.MethodInfo[] Methods = typeof(DicomGlobal).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    for (int i = 0; i < Methods.Length; i++)
                    {
                        // Method names are compared case-sensitively. The loop doesn't stop at the
                        // first match, so if several overloads have the right parameter count, the
                        // last one GetMethods returns is used.
                        if (Methods[i].Name != Match.Groups[1].Value) continue;
                        if (Methods[i].GetParameters().Length != ParamCount + 1) continue;
                        MethodDescription = Methods[i];
                    }

                    if (MethodDescription == null)
                    {
                        continue;
                    }

                    ParameterList = MethodDescription.GetParameters();
                    for (int i = 0; i < Match.Groups[2].Captures.Count; i++)
                    {
                        // Each text argument is converted to the declared parameter type. Only
                        // string, int, UID and enum types get real values; any other type receives
                        // null.
                        Params[i] = CreateForParseString(ParameterList[i].ParameterType, Match.Groups[2].Captures[i].Value);
                    }

                    Params[ParamCount] = CreateForParseString(ParameterList[ParamCount].ParameterType, Match.Groups[3].Captures[0].Value);

                    MethodDescription.Invoke(null, Params);
                }
                catch
                {
                    // Conversion errors, such as an unknown enum name, and exceptions thrown by
                    // the invoked method all end up here as this one warning.
                    DicomLogger.LogMessage(null, LogLevel.WARNING, "Failed to call DicomGlobal." + Match.Groups[1].Value + " - probably due to incorrect parameters");
                }
            }
        }

        reader.Close();
        // The copy includes comment and blank lines exactly as written, because the file is read a
        // second time rather than reusing the processed lines.
        DicomLogger.WriteEntry("", "===Start of Log File Copy===");
        reader = new StreamReader(FileName);
        while ((CommandLine = reader.ReadLine()) != null)
        {
            DicomLogger.WriteEntry("", CommandLine);
        }
        DicomLogger.WriteEntry("", "===End of Log File Copy===");
        reader.Close();
    }

    /// <summary>
    /// Picks a type from the text alone: quoted text gives a string, anything else gives an int or
    /// null. Examples: "abc" gives abc, 0x10 gives 16, abc gives null.
    /// </summary>
    private static object CreateForParseString(string termString)
    {
        if (termString.StartsWith("\""))
        {
            return CreateForParseString(typeof(string), termString);
        }

        return CreateForParseString(typeof(int), termString);
    }

    private static object CreateForParseString(Type type, string termString)
    {
        int parsedInt;

        // At most one leading quote and one trailing quote are removed, and this happens before
        // any type is checked, so a quoted number still parses as an int.
        if (termString.StartsWith("\""))
        {
            termString = termString.Substring(1);

            if (termString.EndsWith("\"")) termString = termString.Substring(0, termString.Length - 1);
        }

        if (type == typeof(string))
        {
            return termString;
        }

        if (type == typeof(int))
        {
            // A 0x or &H prefix, in any case, selects hex parsing of the remaining digits.
            // Example: &HFF gives 255. Bad hex digits give null rather than an exception.
            if (termString.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) ||
                termString.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
            {
                if (int.TryParse(termString.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out parsedInt))
                {
                    return parsedInt;
                }

                return null;
            }

            // Decimal text is parsed with int.TryParse, so text that fails or overflows gives
            // null.
            if (int.TryParse(termString, out parsedInt))
            {
                return parsedInt;
            }

            return null;
        }

        if (type == typeof(UID))
        {
            return (UID)termString;
        }

        if (type.IsEnum)
        {
            // Enum names are matched ignoring case; an unknown name throws, and callers catch and
            // log it.
            return Enum.Parse(type, termString, true);
        }

        // Every type not handled above, including int failures, comes back as null, which callers
        // either skip or pass on.
        return null;
    }
}
