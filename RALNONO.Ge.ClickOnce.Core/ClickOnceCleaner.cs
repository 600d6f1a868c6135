/*
 * Finds and removes the current user's ClickOnce registration data for one application: registry
 * keys, manifest files and cache folders. The constructor splits the application's full name into
 * a URI, an application name and an exe name. Load walks several deployment hives under HKCU and
 * collects matching key paths, manifest paths and folders into the lists. The Cleanup methods then
 * delete what was collected, and each calls Load first if it has not run. Key names matched in the
 * first hive are reused to match same-named subkeys in the later hives, so the hives must be
 * scanned in this order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace RALNONO.Ge.ClickOnce.Core
{
	/// <summary>
	/// Holds the parsed identity and the lists of items found by Load; the lists only grow, and
	/// Load runs at most once per instance.
	/// </summary>
	public class ClickOnceCleaner
	{
		private const string ClickOnceRegistryPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment";

		private string uri = string.Empty;
		private string applicationName = string.Empty;
		private string exeName = string.Empty;
		private string clickOnceFolder = string.Empty;

		/// <summary>
		/// Subkey names already matched, so that later hives can pick up same-named subkeys without
		/// decoding their values again.
		/// </summary>
		private List<string> keyNames = new List<string>();
		private List<string> keyPaths = new List<string>();
		private List<string> manifestPaths = new List<string>();
		private List<string> cacheFolders = new List<string>();

		private string dataDirectoryPath = string.Empty;
		private bool loaded = false;


		// constructors

		public ClickOnceCleaner(string updatedApplicationFullName, string dataDirectory)
		{
			// Null or empty input leaves every field empty.
			if (string.IsNullOrEmpty(updatedApplicationFullName) || string.IsNullOrEmpty(dataDirectory))
				return;

			int i = updatedApplicationFullName.IndexOf("#");
			if (i == -1) {
				uri = updatedApplicationFullName.Trim();

				return;
			}

			this.uri = updatedApplicationFullName.Substring(0, i).Trim();

			// The search for '/' starts at the '#', so slashes inside the URI part are skipped.
			int j = updatedApplicationFullName.IndexOf("/", i);
			if (j == -1)
				this.applicationName = updatedApplicationFullName.Substring(i + 1);
			else {
				this.applicationName = updatedApplicationFullName.Substring(i + 1, (j - i - 1));
				this.exeName = updatedApplicationFullName.Substring(j + 1);

				if (!string.IsNullOrEmpty(exeName)) {
					int k = exeName.IndexOf(",");
					if (k != -1)
						this.exeName = exeName.Substring(0, k).Trim();
				}
			}

			if (!string.IsNullOrEmpty(this.applicationName)) {
				int k = applicationName.IndexOf(",");
				if (k != -1)
					this.applicationName = applicationName.Substring(0, k).Trim();
			}

			this.dataDirectoryPath = dataDirectory;
		}


		// public properties

		public string Uri
		{
			get { return this.uri; }
			set { this.uri = value ?? string.Empty; }
		}

		public string ApplicationName
		{
			get { return this.applicationName; }
			set { this.applicationName = value ?? string.Empty; }
		}

		public string ClickOnceFolder
		{
			get
			{
				// The result is cached after the first computed value, so later reads skip the
				// registry and the assembly lookup.
				if (string.IsNullOrEmpty(this.clickOnceFolder)) {

					using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\ClickOnce35SP1Update")) {
						this.clickOnceFolder = key != null ? key.GetValue("Hits") as string ?? string.Empty : string.Empty;
						this.clickOnceFolder = this.clickOnceFolder.Trim();
					}

					Assembly assembly = Assembly.GetEntryAssembly();
					int k = assembly.Location.LastIndexOf(@"\");

					string assemblyFolder = assembly.Location.Remove(k);
					k = assemblyFolder.LastIndexOf(@"\");
					string parentFolder = assemblyFolder.Remove(k);

					// Whenever the registry value is empty or differs from the parent of the entry
					// assembly's folder, that parent folder wins, so the getter returns it.
					// Example: an entry assembly at C:\x\app_1\A.exe gives C:\x.
					if (string.IsNullOrEmpty(this.clickOnceFolder) || this.clickOnceFolder != parentFolder)
						this.clickOnceFolder = parentFolder;
				}

				return this.clickOnceFolder;
			}
			set { this.clickOnceFolder = value ?? string.Empty; }
		}

		public bool Loaded
		{
			get { return this.loaded; }
		}

		/// <summary>
		/// Each of these three getters returns a new array copied from the list, so callers cannot
		/// change the collected items.
		/// </summary>
		public string[] RegistoryKeys
		{
			get { return this.keyPaths.ToArray(); }
		}

		public string[] ManifestPaths
		{
			get { return this.manifestPaths.ToArray(); }
		}

		public string[] ChacheFolders
		{
			get { return this.cacheFolders.ToArray(); }
		}


		// public methods

		public void Load()
		{
			if (!this.loaded) {
				// All three match strings are lowercased here because the registry values are
				// lowercased before their prefixes are compared.
				Load(this.uri.ToLower(), this.applicationName.ToLower(), this.exeName.ToLower());
				this.loaded = true;
			}
		}

		public bool CleanupRegistories()
		{
			if (!this.loaded)
				Load();

			bool succeeded = true;
			foreach (string keyPath in keyPaths) {
				try {
					// Each failed delete only clears the flag; the remaining keys are still tried.
					Registry.CurrentUser.DeleteSubKeyTree(keyPath);
				}
				catch {
					succeeded = false;
				}
			}

			try {
				// Any exception here is swallowed and does not affect the returned result; the
				// name is passed with its original casing.
				ExtensionSettings.DetachAllExtensions(this.applicationName);
			}
			catch { }

			return succeeded;
		}

		public bool CleanupManifests()
		{
			if (!this.loaded)
				Load();

			bool succeeded = true;
			foreach (string filePath in ManifestPaths) {
				// Files that vanished after Load are skipped without counting as a failure.
				if (File.Exists(filePath)) {
					try {
						File.Delete(filePath);
					}
					catch {
						succeeded = false;
					}
				}
			}

			return succeeded;
		}

		public bool CleanupChacheFolders()
		{
			if (!this.loaded)
				Load();

			bool succeeded = true;
			foreach (string cacheFolder in this.cacheFolders) {
				if (!DeleteFolders(cacheFolder))
					succeeded = false;
			}

			return succeeded;
		}


		// inner methods

		private void Load(string uri, string applicationName, string exeName)
		{
			// This hive seeds keyNames: a subkey matches when its ASCII-decoded, lowercased
			// "identity" value starts with the application name or the exe name.
			string wrongKeyPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Visibility";

			// load from wrong
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(wrongKeyPath)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();

					foreach (string subKeyName in subKeyNames) {
						using (RegistryKey key = registry.OpenSubKey(subKeyName)) {
							byte[] bytes = key.GetValue("identity", null) as byte[];
							if (bytes == null)
								continue;

							string id = Encoding.ASCII.GetString(bytes).ToLower();
							// An empty applicationName or exeName matches nothing.
							if ((applicationName.Length > 0 && id.StartsWith(applicationName)) || (exeName.Length > 0 && id.StartsWith(exeName))) {
								this.keyNames.Add(subKeyName);
								this.keyPaths.Add(wrongKeyPath + @"\" + subKeyName);

								// The manifest paths are ClickOnceFolder\manifests\<subkey> with a
								// .cdf-ms or .manifest extension, and each is added only if it
								// exists at load time.
								string path = ClickOnceFolder + Path.DirectorySeparatorChar + "manifests" + Path.DirectorySeparatorChar + subKeyName;
								string path1 = path + ".cdf-ms";
								
								if (File.Exists(path1))
									this.manifestPaths.Add(path1);

								string path2 = path + ".manifest";
								if (File.Exists(path2))
									this.manifestPaths.Add(path2);
							}
						}
					}
				}
			}

			// load
			string rightKeyPath1 = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Marks";
			// A subkey matched in the first hive is taken at once. Any other subkey is matched by
			// an "appid" prefix against the URI, or, if it has no appid, by an "identity" prefix
			// against the name or exe. Each match also adds ClickOnceFolder\<subkey> as a cache
			// folder if that directory exists.
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(rightKeyPath1)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();
					foreach (string subKeyName in subKeyNames) {
						using (RegistryKey key = registry.OpenSubKey(subKeyName)) {

							// check if need loaded
							if (this.keyNames.Contains(subKeyName)) {

								this.keyPaths.Add(rightKeyPath1 + @"\" + subKeyName);
								string folder = Path.Combine(ClickOnceFolder, subKeyName);
								if (Directory.Exists(folder))
									this.cacheFolders.Add(folder);
							}
							else {

								// read info
								byte[] appIdBytes = key.GetValue("appid", null) as byte[];
								if (appIdBytes != null) {
									string appId = Encoding.ASCII.GetString(appIdBytes).ToLower();
									if (appId.StartsWith(uri)) {

										this.keyNames.Add(subKeyName);
										this.keyPaths.Add(rightKeyPath1 + @"\" + subKeyName);

										string folder = Path.Combine(ClickOnceFolder, subKeyName);
										if (Directory.Exists(folder))
											this.cacheFolders.Add(folder);
									}
								}
								else {

									byte[] bytes = key.GetValue("identity", null) as byte[];
									if (bytes == null)
										continue;

									string id = Encoding.ASCII.GetString(bytes).ToLower();
									if ((applicationName.Length > 0 && id.StartsWith(applicationName)) || (exeName.Length > 0 && id.StartsWith(exeName))) {

										this.keyNames.Add(subKeyName);
										this.keyPaths.Add(rightKeyPath1 + @"\" + subKeyName);

										string folder = Path.Combine(ClickOnceFolder, subKeyName);
										if (Directory.Exists(folder))
											this.cacheFolders.Add(folder);
									}
								}
							}
						}
					}
				}
			}

			string rightKeyPath2 = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\PackageMetadata";
			// This hive has two levels. The second-level names are checked against keyNames, and
			// the appid may match any of the three strings that are not empty.
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(rightKeyPath2)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();

					foreach (string subKeyName in subKeyNames) {
						using (RegistryKey key = registry.OpenSubKey(subKeyName)) {
							if (key == null)
								continue;

							string[] subKeyNames2 = key.GetSubKeyNames();
							foreach (string subKeyName2 in subKeyNames2) {

								// check if need loaded
								if (this.keyNames.Contains(subKeyName2)) {

									this.keyPaths.Add(rightKeyPath2 + @"\" + subKeyName + @"\" + subKeyName2);
								}
								else {

									// read info
									using (RegistryKey key2 = key.OpenSubKey(subKeyName2)) {
										byte[] appIdBytes = key2.GetValue("appid", null) as byte[];
										if (appIdBytes == null)
											continue;

										string appId = Encoding.ASCII.GetString(appIdBytes).ToLower();
										if ((uri.Length > 0 && appId.StartsWith(uri)) || (applicationName.Length > 0 && appId.StartsWith(applicationName)) || (exeName.Length > 0 && appId.StartsWith(exeName))) {

											this.keyNames.Add(subKeyName2);
											this.keyPaths.Add(rightKeyPath2 + @"\" + subKeyName + @"\" + subKeyName2);
										}
									}
								}
							}
						}
					}
				}
			}

			string rightKeyPath3 = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\StateManager\Applications";
			// Unmatched subkeys here are taken when their "identity" value starts with the URI.
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(rightKeyPath3)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();
					foreach (string subKeyName in subKeyNames) {

						// check if need loaded
						if (this.keyNames.Contains(subKeyName)) {

							this.keyPaths.Add(rightKeyPath3 + @"\" + subKeyName);
						}
						else {

							// read info
							using (RegistryKey key = registry.OpenSubKey(subKeyName)) {
								byte[] bytes = key.GetValue("identity", null) as byte[];
								if (bytes == null)
									continue;

								string id = Encoding.ASCII.GetString(bytes).ToLower();
								if (id.StartsWith(uri)) {

									this.keyNames.Add(subKeyName);
									this.keyPaths.Add(rightKeyPath3 + @"\" + subKeyName);
								}
							}
						}
					}
				}
			}

			string rightKeyPath4 = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\StateManager\Families";
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(rightKeyPath4)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();
					foreach (string subKeyName in subKeyNames) {

						// check if need loaded
						if (this.keyNames.Contains(subKeyName)) {

							this.keyPaths.Add(rightKeyPath4 + @"\" + subKeyName);
						}
						else {

							// read info
							using (RegistryKey key = registry.OpenSubKey(subKeyName)) {
								// In this hive the URI prefix is checked against the
								// "LastRunVersion" value.
								byte[] bytes = key.GetValue("LastRunVersion", null) as byte[];
								if (bytes == null)
									continue;

								string id = Encoding.ASCII.GetString(bytes).ToLower();
								if (id.StartsWith(uri)) {

									this.keyNames.Add(subKeyName);
									this.keyPaths.Add(rightKeyPath4 + @"\" + subKeyName);
								}
							}
						}
					}
				}
			}

			string rightKeyPath5 = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Components";
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(rightKeyPath5)) {
				if (registry != null) {
					string[] subKeyNames = registry.GetSubKeyNames();

					foreach (string subKeyName in subKeyNames) {

						// check if need loaded
						if (this.keyNames.Contains(subKeyName)) {

							this.keyPaths.Add(rightKeyPath5 + @"\" + subKeyName);
						}
						else {

							// read info
							using (RegistryKey key2 = registry.OpenSubKey(subKeyName)) {
								byte[] bytes = key2.GetValue("identity", null) as byte[];
								if (bytes == null)
									continue;

								string id = Encoding.ASCII.GetString(bytes).ToLower();
								// Unlike the first hive, this test does not check the lengths of
								// the name and exe strings.
								if (id.StartsWith(applicationName) || id.StartsWith(exeName)) {

									this.keyNames.Add(subKeyName);
									this.keyPaths.Add(rightKeyPath5 + @"\" + subKeyName);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears a directory as far as it can and returns false if any step fails. GetFiles and
		/// GetDirectories sit outside any try, so a missing folder throws out of this method.
		/// </summary>
		private static bool DeleteFolders(string dirPath)
		{
			bool succeeded = true;
			foreach (string filePath in Directory.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly)) {
				try {
					File.Delete(filePath);
				}
				catch {
					succeeded = false;
				}
			}

			foreach (string subFolder in Directory.GetDirectories(dirPath, "*", SearchOption.TopDirectoryOnly)) {
				try {
					Directory.Delete(subFolder, true);
				}
				catch {
					// When the recursive delete fails, the method descends into the subfolder
					// itself so that whatever can be removed still is.
					if (!DeleteFolders(subFolder))
						succeeded = false;
				}
			}

			try {
				// This delete is not recursive, so it fails and returns false if anything above
				// was left behind.
				Directory.Delete(dirPath);
			}
			catch {
				succeeded = false;
			}

			return succeeded;
		}
	}
}
