/*
 * Reads two optional text files from the executable's directory once, when the class is first
 * used, and applies them. The config file's lines either store a registry-style setting, assign a
 * public static property of a type in the WelroVo namespace, or call a public static DicomGlobal
 * method by name. The activation file's lines run licence operations on DicomLicence. Both readers
 * share the same comment syntax and call-style regex, and both convert argument text through
 * Parse. The config file is handled before the activation file, with CLogger.InConfigFile raised
 * for the whole run.
 */
using System;
using System.Linq.Expressions;
using WelroVo;
using System.IO;
using System.Text.RegularExpressions;
using WelroVo.UIDs;
using WelroVo.Enums;
using System.Reflection;

namespace WelroVo
{
    /// <summary>
    /// Special Config file
    /// </summary>
    class ConfigFile
    {
        /// <summary>
        /// Static constructor which handles the config file
        /// </summary>
        static ConfigFile()
        {
            // Anything thrown by either handler is swallowed here, because an exception escaping a
            // static constructor would make every later use of the type fail with
            // TypeInitializationException.
            try
            {
                // Raised before either file is touched and lowered in the finally block, so it is
                // cleared even when a handler throws.
                CLogger.InConfigFile = true;
                string name = System.IO.Path.Combine(DicomGlobal.ExeDirectory , "WelroVo.Config");
				if (File.Exists(name))
					HandleConfigFile(name);
				// Each file is optional; a missing one is skipped without any message.
				name = System.IO.Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Activation");
				if (File.Exists(name))
					HandleActivationFile(name);
            }
            catch
            {
            }
            finally
            {
                CLogger.InConfigFile = false;
            }
        }

        /// <summary>
        /// This function handles the activation file
        /// </summary>
        /// <param name="filename">the name of the file</param>
        private static void HandleActivationFile(string filename)
        {
            string line;
            Match match;

            CLogger.LogLicenceInfo("Reading Activation file", filename);

            // The whole file is read into memory first, so a DELETEACTIVATIONFILE line can delete
            // the file while the remaining lines still run.
            string[] lines = File.ReadAllLines(filename);
            for (int i = 0; i < lines.Length; i++)
            {
                line = lines[i];
                line = line.Trim();

                // After trimming, lines starting with ;, #, "// " (with the space) or ' are
                // comments, and blank lines are skipped; "//x" without a space is not a comment.
                if (line.StartsWith(";"))
                    continue;
                if (line.StartsWith("#"))
                    continue;
                if (line.StartsWith("// "))
                    continue;
                if (line.StartsWith("'"))
                    continue;
                if (line == "")
                    continue;

                // Group 1 is the operation name, up to the first space or '('. Each argument is
                // either unquoted text with no space, quote, comma or ')', or a quoted string with
                // no inner quote. All arguments but the last go to group 2, and the last goes to
                // group 3. For example, ActivateOffLine("ab c", 123) gives group 2 ["\"ab c\""]
                // and group 3 ["123"]. The argument part is optional, so a bare name matches with
                // no arguments.
                match = Regex.Match(line, @"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");
                if (!match.Success)
                    continue;

                try
                {
                    int captures, strings;
                    captures = match.Groups[2].Captures.Count;
                    strings = match.Groups[3].Captures.Count;
                    // Arguments keep their order: the group 2 values first, then the single group
                    // 3 value. Parsing as string only strips surrounding quotes, so the example
                    // above gives ["ab c", "123"].
                    string[] stringarr = new string[captures + strings];
                    for (int j = 0; j < captures; j++)
                        stringarr[j] = Parse(typeof(string), match.Groups[2].Captures[j].Value) as string;
                    if (strings > 0)
                        stringarr[captures] = Parse(typeof(string), match.Groups[3].Captures[0].Value) as string;
                    string result = "";

                    var op = match.Groups[1].Value;
                    var opupp = op.ToUpper();
                    
                    // Operation names match in any case; each activation case requires an exact
                    // argument count and only logs an error otherwise.
                    switch (opupp)
                    {
                        case "ACTIVATESIGNED":
                            if ((captures + strings) != 3)
                            {
                                CLogger.Log(null, LogLevel.ERROR, "3 parameters needed for Signed licence activation");
                            }
                            else
                            {
                                DicomLicence.ActivateSigned(stringarr[0], stringarr[1], stringarr[2], out result, DateTime.MinValue);
                            }
                            break;

                        case "ACTIVATEONLINE":
                            if ((captures + strings) != 3)
                            {
                                CLogger.Log(null, LogLevel.ERROR, "3 parameters needed for Standard online licence activation");
                            }
                            else
                            {
                                DicomLicence.ActivateOnLine(stringarr[0], stringarr[1], stringarr[2], out result);
                            }
                            break;

                        case "ACTIVATECONCURRENT":
                            if ((captures + strings) != 3)
                            {
                                CLogger.Log(null, LogLevel.ERROR, "3 parameters needed for Concurrent licence activation");
                            }
                            else
                            {
                                DicomLicence.ActivateConcurrent(stringarr[0], stringarr[1], stringarr[2], out result);
                            }
                            break;

                        case "ACTIVATEOFFLINE":
                            if ((captures + strings) != 2)
                            {
                                CLogger.Log(null, LogLevel.ERROR, "2 parameters needed for offline-activation");
                            }
                            else
                            {
                                DicomLicence.ActivateOffLine(stringarr[0], stringarr[1], out result);
                            }
                            break;

                        case "DELETEACTIVATIONFILE":
                            // The lines are already in memory, so the loop carries on after the
                            // file is gone and logs an empty result.
                            File.Delete(filename);
                            break;

                        // Returns from the whole handler, skipping every later line and the result
                        // log, when a current licence exists whose expiry is not yet past;
                        // otherwise processing continues.
                        case "STOPIFVALIDLICENCE":
                            if (DicomLicence.CurrentLicence != null)
                                if (DicomLicence.CurrentLicence.LicenceInfo.Expiry >= DateTime.Now)
                                    return;
                            break;

                        case "DEACTIVATELICENCES":
                            if ((captures + strings) != 2)
                            {
                                CLogger.Log(null, LogLevel.ERROR, "2 parameters needed for offline-activation");
                            }
                            else
                            {
                                DicomLicence.DeactivateAll(stringarr[0], stringarr[1]);
                                result = "All Licences Deactivated";
                            }
                            break;

                        default:
                            CLogger.Log(null, LogLevel.ERROR, "Unknown licensing operation : " + op);
                            // continue skips the result log below for this line only.
                            continue;
                    }
                    // Reached for every recognised operation, including those rejected for a wrong
                    // argument count, where result is still empty.
                    CLogger.Log(null, LogLevel.WARNING, "Licensing operation result: " + result);
                }
                catch (Exception ex)
                {
                    // A failing operation is logged, and the loop moves on to the next line.
                    CLogger.Log(null, LogLevel.ERROR, "Failed to perform licensing operation : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This function handles the configuration file
        /// </summary>
        /// <param name="filename">The filename of the configuration file</param>
        private static void HandleConfigFile(string filename)
        {
            string line;
            int pos;
            string feature;
            string valuestr;
            object value;
            Match match;

			// Unlike the activation file, this file is streamed line by line, and then read a
			// second time at the end to copy it into the log.
			var sr = new StreamReader(filename);
			while ((line= sr.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.StartsWith(";"))
					continue;
				if (line.StartsWith("#"))
					continue;
				if (line.StartsWith("// "))
					continue;
				if (line.StartsWith("'"))
					continue;
				if (line == "")
					continue;
				// A line with no '=' or with '=' as its first character is treated as a method
				// call rather than a key=value assignment.
				pos = line.IndexOf('=');
				if (pos <= 0)
				{
					// This is the activation regex without the outer optional group, so at least
					// one argument is required for a match. Group 1 names the DicomGlobal method.
					match = Regex.Match(line, @"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");
					if (!match.Success)
						continue;

					try
					{
						int strings;
						strings = match.Groups[2].Captures.Count;
						object[] parms = new object[match.Groups[2].Captures.Count + match.Groups[3].Captures.Count];

						MethodInfo method = null;
						// Picks a public static DicomGlobal method by exact name whose parameter
						// count is the group 2 captures plus one for the group 3 value. When
						// several overloads qualify, the last one enumerated wins. When none does,
						// the line is ignored silently.
						MethodInfo[] methods = typeof(DicomGlobal).GetMethods(BindingFlags.Static | BindingFlags.Public);
						foreach (var info in methods)
						{
							if (info.Name == match.Groups[1].Value && info.GetParameters().Length == strings + 1)
							{
								method = info;
							}
						}

						if (method != null)
						{
							ParameterInfo[] p = method.GetParameters();
							for (int i = 0; i < strings; i++)
								parms[i] = Parse(p[i].ParameterType, match.Groups[2].Captures[i].Value);
							parms[strings] = Parse(p[strings].ParameterType, match.Groups[3].Captures[0].Value);
							method.Invoke(null, parms);
						}
					}
					catch
					{
						// Covers bad argument types, conversion errors, and exceptions thrown
						// inside the invoked method.
						CLogger.Log(null, LogLevel.WARNING, "Failed to call DicomGlobal." + match.Groups[1].Value + " - probably due to incorrect parameters");
					}
					continue;
				}

				// The split is at the first '=', so the value may itself contain '='.
				feature = line.Substring(0, pos).Trim();
				valuestr = line.Substring(pos + 1).Trim();

				int dotloc = feature.IndexOf('.');
				int dotloc2 = feature.LastIndexOf('.');

				// Keys with no dot, a leading dot, or more than one dot become registry-style
				// settings. Quoted values are stored as strings, and others as ints. For example,
				// Timeout = 0x1F stores 31, while Level = abc parses to null and stores nothing.
				if (dotloc <= 0 || dotloc != dotloc2)
				{
					value = Parse(valuestr);
					if (value as string != null)
						DicomGlobal.SetRegString(feature, (string)value);
					else
						if (value as int? != null)
						DicomGlobal.SetRegWord(feature, (int)value);
					continue;
				}

				// try static properties

				string classname;
				string propertyname;
				Type class1;
				PropertyInfo propinfo;

				// With exactly one dot, "Class.Property" splits into class name and property name.
				classname = feature.Substring(0, dotloc);
				propertyname = feature.Substring(dotloc + 1);

				// Quotes are stripped here directly, since this path does not go through Parse.
				if (valuestr.StartsWith("\""))
				{
					valuestr = valuestr.Substring(1);
					if (valuestr.EndsWith("\""))
						valuestr = valuestr.Substring(0, valuestr.Length - 1);
				}

				// The class is looked up only inside the WelroVo namespace of this assembly,
				// ignoring case. An unknown class is skipped without logging.
				class1 = Assembly.GetExecutingAssembly().GetType("WelroVo." + classname, false, true);
				if (class1 == null)
					continue;

				try
				{
					// Only public static properties are set, matched in any case. An unknown
					// property name is ignored without logging.
					propinfo = class1.GetProperty(propertyname, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
					if (propinfo != null)
					{
						// Only string, int, byte, short, enum and bool properties are assigned,
						// and any other type is left unchanged. The numeric cases here are decimal
						// only, with no 0x or &H handling, and they throw on bad text, which is
						// caught below.
						if (propinfo.PropertyType == typeof(string))
						{
							propinfo.SetValue(null, valuestr, null);
						}
						else
							if (propinfo.PropertyType == typeof(int))
							{
								propinfo.SetValue(null, int.Parse(valuestr), null);
							}
							else
								if (propinfo.PropertyType == typeof(byte))
								{
									propinfo.SetValue(null, byte.Parse(valuestr), null);
								}
								else
									if (propinfo.PropertyType == typeof(short))
									{
										propinfo.SetValue(null, short.Parse(valuestr), null);
									}
									else
										if (propinfo.PropertyType.IsEnum)
										{
											// Enum names are matched in any case; Enum.Parse also
											// accepts numeric text.
											propinfo.SetValue(null, Enum.Parse(propinfo.PropertyType, valuestr, true), null);
										}
										else
											if (propinfo.PropertyType == typeof(bool))
											{
												// Y, YES, T, 1 or TRUE in any case mean true; any
												// other text, such as "on", sets false.
												bool flag = (valuestr.ToUpper() == "Y") ||
													(valuestr.ToUpper() == "YES") ||
													(valuestr.ToUpper() == "T") ||
													(valuestr.ToUpper() == "1") ||
													(valuestr.ToUpper() == "TRUE");
												propinfo.SetValue(null, flag, null);
											}
					}
				}
				catch (Exception ex)
				{
					// The failing key and the exception message are logged, and the next line is
					// processed.
					CLogger.Log(null, LogLevel.WARNING, "Error setting static property : " + feature + " : " + ex.Message);
				}
			}
			sr.Close();
			// After all lines are applied, the file is reopened and copied verbatim into the log
			// between markers, comments included.
			CLogger.LogInfo("", "===Start of Log File Copy===");
			sr = new StreamReader(filename);
			while ((line = sr.ReadLine()) != null)
				CLogger.LogInfo("", line);
			CLogger.LogInfo("", "===End of Log File Copy===");
			sr.Close();
		}

        /// <summary>
        /// Parse the value into a string or an int
        /// </summary>
        /// <param name="value">The value to be converted in the form 7 or "hallo"</param>
        /// <returns>The scalar value of the type</returns>
        static private object Parse(string value)
        {
            // A quoted value becomes a string without its quotes, and anything else is tried as an
            // int. For example, 7 gives 7, "hallo" gives hallo, and abc gives null.
            if (value.StartsWith("\""))
                return Parse(typeof(string), value);

            return Parse(typeof(int), value);
        }

        /// <summary>
        /// This function parses a value to the required type
        /// </summary>
        /// <param name="t">The type required</param>
        /// <param name="value">The value</param>
        /// <returns>An object of the required type</returns>
        static private object Parse(Type t, string value)
        {
            // The leading quote is always removed, and a trailing quote only if present, so "abc
            // with no closing quote gives abc. This runs for every type, so "5" parses as int 5.
            if (value.StartsWith("\""))
            {
                value = value.Substring(1);
                if (value.EndsWith("\""))
                    value = value.Substring(0, value.Length - 1);
            }

            if (t == typeof(int))
            {
                int result;
                // The 0x or &H prefix, in any case, selects hex, so &hFF gives 255 and FFFFFFFF
                // gives -1. Text that fails to parse returns null rather than throwing.
                if (value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
                    if (int.TryParse(value.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result))
                        return result;
                    else
                        return null;
                else
                    if (int.TryParse(value, out result))
                    return result;
                else
                    return null;
            }
            else
                if (t == typeof(ushort))
            {
                // Same handling as int but limited to 0 to 65535, so 70000 returns null.
                ushort result;
                if (value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
                    if (ushort.TryParse(value.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result))
                        return result;
                    else
                        return null;
                else
                    if (ushort.TryParse(value, out result))
                    return result;
                else
                    return null;
            }
            else
                if (t == typeof(float))
            {
                float result;
                if (value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
                    if (float.TryParse(value.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result))
                        return result;
                    else
                        return null;
                else
                    if (float.TryParse(value, out result))
                    return result;
                else
                    return null;
            }
            else
                if (t.IsEnum)
            {
                // Unlike the numeric cases, an unknown enum name throws instead of returning null;
                // both callers catch it.
                return Enum.Parse(t, value, true);
            }
            else
                if (t == typeof(string))
            {
                return value;
            }
            else
                if (t == typeof(WelroVo.UIDs.UID))
            {
                // Converts the text through the cast that UID defines from string.
                return (WelroVo.UIDs.UID)value;
            }

            // Any type not listed above yields null.
            return null;
        }
	}
}
