/*
 * Interactive console check that reads HKEY_CLASSES_ROOT for a fixed set of COM interface and
 * class keys and reports whether each key's default value matches the expected string. After the
 * user consents with Enter, Main builds the expected-value dictionary once and passes it to
 * Check32 and then Check64. Check32 reads the keys under WOW6432Node and Check64 reads them
 * without that prefix. Each then calls CheckComObject to confirm that the InprocServer32 default
 * value names a file that exists. Results are printed in colour, and any failure is reported
 * rather than stopping the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CheckDebugger
{
    class Program
    {
        /// <summary>
        /// Used only in printed messages; keys are opened through Registry.ClassesRoot, so this
        /// text never affects what is read.
        /// </summary>
        private const string RegistryHive = "HKEY_CLASSES_ROOT";

        static void Main(string[] args)
        {
			Console.Title = "Check Debugger Registration";
			Console.ForegroundColor = ConsoleColor.Cyan;
			Console.WriteLine($"Copyright (c) 2009-{DateTime.Today.Year} Devart. All rights reserved.");

			Console.ForegroundColor = ConsoleColor.White;
			Console.WriteLine();
			Console.WriteLine("Hello,");
			Console.WriteLine("I am a small app created by Devart developers to check SQL debugger registration.");
			Console.WriteLine();
			Console.WriteLine("I do not gather or send any kind of information. I will only check your Windows registry and filesystem for SQL debugger specific information.");

			Console.ForegroundColor = ConsoleColor.Green;
			Console.WriteLine("If you agree to continue, press \"Enter\"; othewise, press any other key");

			// Only Enter continues; any other key prints a goodbye and waits for one more key
			// before returning, so nothing is read from the registry.
			ConsoleKeyInfo key = Console.ReadKey();
			if (key.Key != ConsoleKey.Enter)
			{
				Console.ForegroundColor = ConsoleColor.White;
				Console.WriteLine();
				Console.WriteLine();
				Console.WriteLine("Kind regards,");
				Console.WriteLine("Devart developers team.");
				Console.WriteLine();

				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine("Press any key for exit...");
				Console.ReadKey();
				return;
			}

			Console.WriteLine(";)");

			Console.WriteLine();
			Console.WriteLine("Start checking...");
			Console.WriteLine();

			Console.ForegroundColor = ConsoleColor.White;
			// One dictionary serves both checks, so an edit to it changes the 32-bit and 64-bit
			// passes alike.
			var registerKeys = CreateRegistryRecords();

			// Relative to HKEY_CLASSES_ROOT; Check32 adds the WOW6432Node prefix itself, so this
			// path must not include it.
			string comObjectKey = @"CLSID\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}\InprocServer32";
			Check32(registerKeys, comObjectKey);
			Console.WriteLine();

			Check64(registerKeys, comObjectKey);
			Console.WriteLine();

			Console.WriteLine("Press any key for exit...");
			Console.ReadKey();
		}

		/// <summary>
		/// Keys are subkey paths relative to HKEY_CLASSES_ROOT, and values are the expected default
		/// values. Each ProxyStubClsid32 entry must name the CLSID whose own entry expects
		/// PSFactoryBuffer.
		/// </summary>
		static Dictionary<string, string> CreateRegistryRecords()
		{
			return new Dictionary<string, string>()
			{
				{ @"Interface\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}", "IHostDebugDebuggerInstance" },
				{ @"Interface\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"Interface\{87BC18DC-C8B3-11D5-AE96-00B0D0E93CC1}", "IHostDebugServerInstance" },
				{ @"Interface\{87BC18DC-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"Interface\{87BC18DD-C8B3-11D5-AE96-00B0D0E93CC1}", "IHostDebugEvent" },
				{ @"Interface\{87BC18DD-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"Interface\{87BC18DE-C8B3-11D5-AE96-00B0D0E93CC1}", "IHostDebug" },
				{ @"Interface\{87BC18DE-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"Interface\{87BC18DF-C8B3-11D5-AE96-00B0D0E93CC1}", "IHostDebugBinary" },
				{ @"Interface\{87BC18DF-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"Interface\{87BC18E0-C8B3-11D5-AE96-00B0D0E93CC1}", "IEnumHostDebugSymbol" },
				{ @"Interface\{87BC18E0-C8B3-11D5-AE96-00B0D0E93CC1}\ProxyStubClsid32", "{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}" },
				{ @"CLSID\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}", "PSFactoryBuffer" }
			};
		}

		/// <summary>
		/// Each record has its own try, so a key that throws, for example on access denial, is
		/// printed and the loop still checks every remaining record. The outcomes are match, wrong
		/// value, missing default value and missing key.
		/// </summary>
		static void Check32(Dictionary<string, string> registerKeys, string comObjectKey)
		{
			Console.WriteLine("Checking SQL Server and Management Studio debugger registration:");
			Console.WriteLine("Checking x32 register...");
			Console.WriteLine();

			foreach (var record in registerKeys)
			{
				try
				{
					using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(@"WOW6432Node\" + record.Key))
					{
						if (regKey != null)
						{
							// An empty name reads the key's unnamed default value; null means that
							// value is absent.
							object regValue = regKey.GetValue(String.Empty);
							// The check uses exact, case-sensitive string equality on ToString, so
							// a GUID stored in lower case is reported as a mismatch.
							if (regValue != null && regValue.ToString() == record.Value)
							{
								Console.Write("Value '" + regValue + "'");
								Console.ForegroundColor = ConsoleColor.Green;
								Console.WriteLine(" CHECKED");
								Console.ForegroundColor = ConsoleColor.White;
							}
							else if (regValue != null)
							{
								Console.ForegroundColor = ConsoleColor.Red;
								Console.WriteLine("Expected value {0} but found '{1}'", record.Value, regValue);
								Console.ForegroundColor = ConsoleColor.White;
							}
							else
							{
								Console.ForegroundColor = ConsoleColor.Red;
								Console.WriteLine("Registry value '{0}\\{1}\\{2}' not found.", RegistryHive, record.Key, record.Value);
								Console.ForegroundColor = ConsoleColor.White;
							}
						}
						else
						{
							Console.ForegroundColor = ConsoleColor.Red;
							Console.WriteLine("Registry key '{0}\\{1}' not found.", RegistryHive, record.Key);
							Console.ForegroundColor = ConsoleColor.White;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Error reading from the registry: " + ex.Message);
				}
			}

			// The COM check runs even if every record above failed. RegisterException means a
			// registration problem; any other exception is shown as a generic error.
			try
			{
				CheckComObject(@"WOW6432Node\" + comObjectKey);
			}
			catch (RegisterException ex)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("COM object is not registered.");
				Console.WriteLine(ex.Message);
				Console.ForegroundColor = ConsoleColor.White;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error checking COM object: " + ex.Message);
			}
		}

		/// <summary>
		/// Same steps as Check32, with the unprefixed paths opened directly under ClassesRoot.
		/// </summary>
		static void Check64(Dictionary<string, string> registerKeys, string comObjectKey)
		{
			Console.WriteLine("Checking Visual Studio SQL debugger registration:");
			Console.WriteLine("Checking x64 register...");
			Console.WriteLine();

			foreach (var record in registerKeys)
			{
				try
				{
					using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(record.Key))
					{
						if (regKey != null)
						{
							object regValue = regKey.GetValue(String.Empty);
							if (regValue != null && regValue.ToString() == record.Value)
							{
								Console.Write("Value '" + regValue + "'");
								Console.ForegroundColor = ConsoleColor.Green;
								Console.WriteLine(" CHECKED");
								Console.ForegroundColor = ConsoleColor.White;
							}
							else if (regValue != null)
							{
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("Expected value {0} but found '{1}'", record.Value, regValue);
                                Console.ForegroundColor = ConsoleColor.White;
                            }
							else
							{
								Console.ForegroundColor = ConsoleColor.Red;
								Console.WriteLine("Registry value '{0}\\{1}\\{2}' not found.", RegistryHive, record.Key, record.Value);
								Console.ForegroundColor = ConsoleColor.White;
							}
						}
						else
						{
							Console.ForegroundColor = ConsoleColor.Red;
							Console.WriteLine("Registry key '{0}\\{1}' not found.", RegistryHive, record.Key);
							Console.ForegroundColor = ConsoleColor.White;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Error reading from the registry: " + ex.Message);
				}
			}

			try
			{
				CheckComObject(comObjectKey);
			}
			catch (RegisterException ex)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("COM object is not registered");
				Console.WriteLine(ex.Message);
				Console.ForegroundColor = ConsoleColor.White;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error checking COM object: " + ex.Message);
			}
		}

		/// <summary>
		/// Fails in order by throwing RegisterException if the key is missing, then if its default
		/// value is missing, then if that value is not an existing file path. It prints the path
		/// only when all three steps pass. Callers must catch the exception, because nothing here
		/// catches it.
		/// </summary>
		static void CheckComObject(string key)
		{
			Console.WriteLine();
			Console.WriteLine("Checking COM object registration.");

			using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(key))
			{
				if (regKey == null)
				{
					throw new RegisterException("Registry key '" + key + "' not found.");
				}

				object regValue = regKey.GetValue(String.Empty);
				if (regValue == null)
				{
					throw new RegisterException("Registry key '" + key + "' not found.");
				}

				string comObjectPath = regValue.ToString();
				// File.Exists returns false instead of throwing for an empty, malformed or
				// inaccessible path, so all of these are reported as "not found".
				if (!File.Exists(comObjectPath))
				{
					throw new RegisterException("File '" + comObjectPath + "' not found.");
				}

				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine("COM object is registered");
				Console.WriteLine("File path : '" + comObjectPath + "'.");
				Console.ForegroundColor = ConsoleColor.White;
			}
		}
	}
}
