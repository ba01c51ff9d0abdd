/*
 * Wraps Microsoft.Win32 registry access so that each call opens the hive explicitly in the 64-bit
 * or 32-bit view chosen by Globals.Is64BitOS, based on the standard Registry root key passed in.
 * The read, write, existence, value-delete, copy and rename helpers each open their own base key,
 * dispose it, and turn exceptions into false or null results. CheckWriteAccess probes write
 * permission along a key path and remembers the outcome in a static cache. RenameKey is a copy
 * followed by deleting the source tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp
{
	internal static class OORegistry
	{
		/// <summary>
		/// Maps one of the static Registry root keys to its hive in the chosen view. Any other key
		/// gives null, so the caller's next call on the base key throws, and its catch reports
		/// failure.
		/// </summary>
		static RegistryKey OpenKey(RegistryKey rk)
		{
			RegistryView view = (Globals.Is64BitOS) ? RegistryView.Registry64 : RegistryView.Registry32;
			if (rk == Registry.LocalMachine) return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
			else if (rk == Registry.CurrentUser) return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
			else if (rk == Registry.ClassesRoot) return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
			else if (rk == Registry.CurrentConfig) return RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, view);
			else if (rk == Registry.PerformanceData) return RegistryKey.OpenBaseKey(RegistryHive.PerformanceData, view);
			else return null;
		}

		/// <summary>
		/// Per root key, maps a key path to whether write access was found. True is stored only for
		/// a full subKey that passed. False is stored for the path prefix at which a probe threw.
		/// </summary>
		static Dictionary<RegistryKey, Dictionary<string, bool>> WriteAccessCache = new Dictionary<RegistryKey, Dictionary<string, bool>>();

		public static bool CheckWriteAccess(RegistryKey rk, string subKey)
		{
			string currentKey = "";
			try
			{
				if (WriteAccessCache.ContainsKey(rk) && WriteAccessCache[rk].ContainsKey(subKey) && WriteAccessCache[rk][subKey]) return true;

				// Probes every prefix of the path; for example, "A\B\C" checks "A", then "A\B",
				// then "A\B\C".
				string[] nodeNames = subKey.Split('\\');
				foreach (var nodename in nodeNames)
				{
					currentKey = currentKey + nodename;
					// A prefix already recorded as not writable ends the check without touching
					// the registry.
					if (WriteAccessCache.ContainsKey(rk) && WriteAccessCache[rk].ContainsKey(currentKey) && WriteAccessCache[rk][currentKey] == false) return false;

					using RegistryKey baseKey = OpenKey(rk);
					using RegistryKey currentNode = baseKey.OpenSubKey(currentKey, false);
					// When a level does not exist, the walk stops there, and the path is cached
					// and returned as writable.
					if (currentNode == null) break;
					// Opening a key for writing throws when access is denied. That lands in the
					// catch, which records this prefix as not writable.
					baseKey.OpenSubKey(currentKey, true)?.Dispose();
					currentKey = currentKey + "\\";
				}
				
				// Update cached records
				if (!WriteAccessCache.ContainsKey(rk)) WriteAccessCache[rk] = new Dictionary<string, bool>();
				WriteAccessCache[rk][subKey] = true;
				return true;
			}
			catch
			{
				if (!WriteAccessCache.ContainsKey(rk)) WriteAccessCache[rk] = new Dictionary<string, bool>();
				// currentKey holds the prefix being probed when the exception was raised, without
				// a trailing backslash, so a later call sharing that prefix fails at once.
				WriteAccessCache[rk][currentKey] = false;
				return false;
			}
		}

		public static bool KeyExists(RegistryKey rk, string subKey)
		{
			try
			{
				using (RegistryKey baseKey = OpenKey(rk))
				using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
					return key != null;
			}
			catch
			{
				return false;
			}
		}

		public static object Read(RegistryKey rk, string subKeyName, string valueName)
		{
			try
			{
				using RegistryKey baseKey = OpenKey(rk);
				using RegistryKey key = baseKey.OpenSubKey(subKeyName, false);
				// A missing key gives null, the same result as a failed read.
				if (key == null) return null;
				try
				{
					return key.GetValue(valueName);
				}
				catch
				{
					if (Internals.Log != null) Internals.Log.Debug("Error reading registry " + valueName);
					return null;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>Write a value into a subkey of the passed root key (the subkey is created if needed).</summary>
		/// <returns>Returns true if successful.</returns>
		public static bool Write(RegistryKey rk, string subKey, string keyName, object value, RegistryValueKind kindValue = RegistryValueKind.Unknown)
		{
			try
			{
				// Open a subKey as read-write
				string[] nodeNames = subKey.Split('\\');
				RegistryKey currentNode = null;
				string currentKey = "";
				using RegistryKey baseKey = OpenKey(rk);
				// CreateSubKey opens or creates each level in turn. Only the deepest level stays
				// open; the one opened before it is disposed.
				foreach (var nodename in nodeNames)
				{
					currentKey = currentKey + nodename;
					currentNode?.Dispose();
					currentNode = baseKey.CreateSubKey(currentKey);
					currentKey = currentKey + "\\";
				}

				// Save the value
				using (currentNode)
				{
					// With Unknown, SetValue picks the registry kind from the .NET type of the
					// value.
					if (kindValue == RegistryValueKind.Unknown)
					{
						currentNode.SetValue(keyName, value);
					}
					else
					{
						currentNode.SetValue(keyName, value, kindValue);
					}
				}
				return true;
			}
			catch
			{
				if (Internals.Log != null) Internals.Log.Debug("Error writing registry " + keyName);
				return false;
			}
		}

		/// <summary>Delete a value from a subkey of the passed root key.</summary>
		/// <returns>Returns true if successful.</returns>
		public static bool DeleteKey(RegistryKey rk, string subKey, string KeyName)
		{
			try
			{
				// Open subKey as read-write
				using RegistryKey baseKey = OpenKey(rk);
				using RegistryKey rkSubKey = baseKey.OpenSubKey(subKey, true);

				// If the RegistrySubKey doesn't exists -> (true)
				if (rkSubKey == null) return true;
				else rkSubKey.DeleteValue(KeyName);

				return true;
			}
			catch
			{
				if (Internals.Log != null) Internals.Log.Debug("Error deleting SubKey " + subKey);
				return false;
			}
		}

		/// <summary>Renames a subkey of the passed parent key.</summary>
		/// <returns>Returns true if successful.</returns>
		public static bool RenameKey(RegistryKey parentKey, string subKey, string newSubKey)
		{
			try
			{
				// The source tree is deleted only after the copy has reported success.
				if (!CopyKey(parentKey, subKey, newSubKey)) return false;
				using (RegistryKey baseKey = OpenKey(parentKey))
					baseKey.DeleteSubKeyTree(subKey);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Copy all subkeys and values recursively from one key to another within the same parent key.</summary>
		/// <returns>Returns true if successful.</returns>
		public static bool CopyKey(RegistryKey parentKey, string keyNameSource, string keyNameDestination)
		{
			try
			{
				// The destination key is created before the source is opened; a missing source
				// then makes the recursive copy fail and return false.
				using (RegistryKey baseKey = OpenKey(parentKey))
				using (RegistryKey destinationKey = baseKey.CreateSubKey(keyNameDestination))
				using (RegistryKey sourceKey = baseKey.OpenSubKey(keyNameSource))
					return CopyKeyRecursive(sourceKey, destinationKey);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Recursive method to copy all subkeys and values from one key to another.</summary>
		/// <returns>Returns true if successful.</returns>
		private static bool CopyKeyRecursive(RegistryKey sourceKey, RegistryKey destinationKey)
		{
			try
			{
				// Copy values
				foreach (string valueName in sourceKey.GetValueNames())
				{
					// Read unexpanded, so an expandable string keeps its variable references.
					var valueData = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
					// Writing with the source's kind keeps the destination value's type identical.
					RegistryValueKind valueKind = sourceKey.GetValueKind(valueName);
					destinationKey.SetValue(valueName, valueData, valueKind);
				}

				// Copy subkeys recursively
				foreach (string subKeyName in sourceKey.GetSubKeyNames())
				{
					using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName))
					using (RegistryKey destinationSubKey = destinationKey.CreateSubKey(subKeyName))
					{
						// The first failure anywhere in the subtree stops the copy and propagates
						// false up through every level.
						if (!CopyKeyRecursive(sourceSubKey, destinationSubKey)) return false;
					}
				}

				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
