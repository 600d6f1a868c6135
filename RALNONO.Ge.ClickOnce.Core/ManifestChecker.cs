/*
 * Builds the list of files to fetch for an update by reading application manifests with the
 * MSBuild ManifestUtilities reader and comparing them entry by entry. Three private helpers each
 * produce an ApplicationManifest or null: one parses manifest bytes held by the deployment
 * wrapper, one reads a .manifest file from a folder next to the running program's directory, and
 * one downloads a manifest over HTTP. Each public GetDownloadItems overload picks a "new" manifest
 * and sometimes an installed one, then adds a DownloadItem for each selected assembly and file
 * reference. Updated is true when the entry is missing from the installed manifest or its hash
 * differs, and false otherwise. The overloads also fill ManifestUri and NewVersion, and throw
 * ApplicationException when the manifest they need cannot be obtained.
 */
using RALNONO.Ge.ClickOnce.Core.Properties;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace RALNONO.Ge.ClickOnce.Core
{

    /// <summary>
    /// Holds no fields, so its methods share no state and may be called in any order or from
    /// several threads at once.
    /// </summary>
    public static class ManifestChecker
    {
        #region GetCurrentManifest
        /// <summary>
        /// Parses the application manifest bytes carried by the deployment wrapper entirely in
        /// memory, with no disk or network access.
        /// </summary>
        private static ApplicationManifest GetCurrentManifest(WrappedApplicationDeployment deployment)
        {
            if (deployment == null)
            {
                // A null deployment yields null instead of throwing, so callers treat it like an
                // unreadable manifest.
                return null;
            }

            ApplicationManifest manifest = null;
            try
            {
                using(var ms = new MemoryStream(deployment.ApplicationManifestBytes))
                {
                    // The as cast gives null when the bytes parse into some other manifest kind,
                    // such as a deployment manifest.
                    manifest = ManifestReader.ReadManifest(ms, false) as ApplicationManifest;
                }
                return manifest;
            }
            catch
            {
                // Any failure, including null bytes rejected by the MemoryStream constructor or
                // malformed XML, is reported as null instead of an exception.
                return null;
            }
          
        }
        #endregion

        #region GetPreviousManifest
        /// <summary>
        /// Reads the manifest of the previously installed version from disk, using the folder name
        /// that the wrapper exposes as KerForm.
        /// </summary>
        private static ApplicationManifest GetPreviousManifest(WrappedApplicationDeployment deployment)
        {
            if (deployment == null)
            {
                return null;
            }

            ApplicationManifest manifest = null;
            try
            {
                var previousVersionFolderName = deployment.KerForm;
                // Without a folder name there is no file to look for, so the result is null.
                if (previousVersionFolderName == null)
                {
                    return null;
                }
                var executionDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Drops the last directory of the entry assembly's folder and looks in a sibling
                // "manifests" folder; for an entry assembly in X:\a\b, the path becomes
                // X:\a\manifests\<name>.manifest. If the folder path has no backslash, LastIndexOf
                // returns -1, Remove throws, and the catch returns null.
                var clickOncePreviousManifestFilePath = executionDirectory.Remove(executionDirectory.LastIndexOf("\\")) + "\\manifests\\" + previousVersionFolderName + ".manifest";
                // When the file does not exist, manifest keeps its null value and null is returned
                // without raising an error.
                if (File.Exists(clickOncePreviousManifestFilePath))
                {
                    manifest = ManifestReader.ReadManifest(clickOncePreviousManifestFilePath, false) as ApplicationManifest;
                }
                return manifest;
            }
            catch
            {
                return null;
            }

        }
        #endregion

        #region GetManifest
        /// <summary>
        /// Downloads a manifest from a URI and parses it, returning null on a null URI or on any
        /// failure along the way.
        /// </summary>
        private static ApplicationManifest GetManifest(Uri manifestUri)
        {
            if (manifestUri == null)
            {
                return null;
            }

            ApplicationManifest manifest = null;
            try
            {
                var webRequest = WebRequest.Create(manifestUri) as HttpWebRequest;
                // GetResponse raises WebException for error status codes, so a missing manifest on
                // the server ends in the catch and returns null.
                using (var response = webRequest.GetResponse() as HttpWebResponse)
                using (var responseStream = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[1024];
                    int cb;
                    // Copies the response into memory in 1024-byte chunks until Read returns 0, so
                    // the whole manifest is buffered before parsing.
                    while ((cb = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, cb);
                    }
                    // Rewinds the buffer after the writes; without this the reader would start at
                    // the end and see no content.
                    ms.Position = 0;
                    manifest = ManifestReader.ReadManifest(ms, false) as ApplicationManifest;
                }

                return manifest;
            }
            catch
            {
                return null;
            }

        }

        #endregion

        #region GetDownloadItems
        /// <summary>
        /// При обычном обновлении
        /// </summary>
        /// <param name="deployment">Соглашение о предоствлении приложения.</param>
        /// <param name="isRenewCert">Обновление сертификата.</param>
        /// <returns>Список фалов для скачивания.</returns>
        public static DownloadItems GetDownloadItems(WrappedApplicationDeployment deployment, bool isRenewCert)
        {
            // The online deployment manifest info supplies the entry-point path, hash and size.
            // Without it no new manifest can be located, so the method throws.
            var deployInfo = deployment.OnlineDeployManifestInfo;
            if (deployInfo == null)
            {
                throw new ApplicationException(Resources.ManifestChecker_cs_001);
            }

            var result = new DownloadItems();

            //1: Текущий манифест приложения:
            //При обычном обновлении, при обычном запуске клиента, вытаскиваю из kdf файла манифест приложения.
            //При обновлении, для того, чтоб не получать все файлы от сервера, читаем текущий манифест.
            ApplicationManifest currentManifest = null; //Считыват из kdf файла, или из текущей версии папки клиента.
            // When the certificate is renewed, the current manifest is ignored, so the else branch
            // below lists every required file as Updated.
            if (!isRenewCert)
            {
                currentManifest = GetCurrentManifest(deployment);
            }
            else
            {
                currentManifest = null;
            }

            //2: Новый манифест приложения:
            Uri newManifestUri = new Uri(deployment.UpdateLocation, deployInfo.EntryTargetPath);
            // Resolves the entry path against UpdateLocation, so a relative path replaces the last
            // segment of the update address. A failed download is fatal because every later step
            // depends on the new manifest.
            ApplicationManifest newManifest = GetManifest(newManifestUri);
            if (newManifest == null)
            {
                //Не получилось скачать новый манифест.
                throw new ApplicationException(Resources.ManifestChecker_cs_002);
            }

            //3: Формируем список файлов для обновления:
            //То есть, если не удалось считать текущий манифест, нужно получить все файлы.
            //Манифест конечно нужно получить всегда, с него начинается обновление.

            var downloadFile = new DownloadItem(Path.GetFileName(deployInfo.EntryTargetPath), deployInfo.EntryHash, false, null, deployInfo.EntrySize)
            {
                Updated = true,
            };
            // The application manifest itself always heads the list: it is named by the file-name
            // part of the entry path, is never optional, has no group and is always Updated.
            result.Add(downloadFile);
            result.ManifestUri = newManifestUri.AbsoluteUri;
            // The Version constructor throws on a malformed version string, so a manifest with a
            // bad identity stops the whole call.
            result.NewVersion = new Version(newManifest.AssemblyIdentity.Version);
            // With no current manifest, every required entry is queued as Updated; optional
            // entries are left to the group-based overload.
            if (currentManifest == null)
            {
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    // Assembly references with an empty TargetPath are skipped, since they name no
                    // deployable file. The file loop below checks only IsOptional.
                    if (!string.IsNullOrEmpty(asm.TargetPath) && !asm.IsOptional)
                    {
                        // Server-side copies carry the ".deploy" suffix, so each target path gets
                        // it appended; for example, Lib.dll becomes Lib.dll.deploy.
                        result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                    }
                }

                foreach (FileReference file in newManifest.FileReferences)
                {
                    if (!file.IsOptional)
                    {
                        result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                    }
                }
            }
            else
            {
                //В этом случае нужно получить только новые, или обновленные файлы.
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    //Защита от длл шейринга
                    if (!string.IsNullOrEmpty(asm.TargetPath) && !asm.IsOptional)
                    {
                        // Matches the installed entry by target path. FindTargetPath returns null
                        // when the previous version had no such file.
                        var installedAssembly = currentManifest.AssemblyReferences.FindTargetPath(asm.TargetPath);
                        // The case-sensitive hash compare decides Updated: an installed hash equal
                        // to the new one gives false, while a different hash or a missing entry
                        // gives true.
                        if (installedAssembly == null || string.Compare(asm.Hash, installedAssembly.Hash, false) != 0)
                        {
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                        }
                        else
                        {
                            // Unchanged entries are still listed, so the result always covers
                            // every required reference, and Updated only separates changed files
                            // from unchanged ones.
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = false });
                        }
                    }
                }

                //проверка файлов
                foreach (FileReference file in newManifest.FileReferences)
                {
                    if (!file.IsOptional)
                    {
                        var installedFile = currentManifest.FileReferences.FindTargetPath(file.TargetPath);
                        // Uses the same rule as for assemblies: absent or different hash means
                        // Updated, an equal hash means Updated false.
                        if (installedFile == null || string.Compare(file.Hash, installedFile.Hash, false) != 0)
                        {
                            result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                        }
                        else
                        {
                            //Все же и неизмененные файлы нужно проверять целостность.
                            result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = false });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Для докачки по требованию.
        /// </summary>
        /// <param name="deployment">Соглашение о предоставлении приложения.</param>
        /// <param name="group">Группа файлов для возможной докачки.</param>
        /// <returns>Список файлов для закачки.</returns>
        public static DownloadItems GetDownloadItems(WrappedApplicationDeployment deployment, string group)
        {
            // In this overload the "new" manifest is the one already held by the deployment
            // wrapper, and the baseline is the previous version's manifest read from disk.
            var result = new DownloadItems();

            //1: Предыдущий манифест приложения:
            var previousApplicationManifest = GetPreviousManifest(deployment);
            //читаем из деплоймента, чтоб получить ссылки на новый манифест.
            Microsoft.Build.Tasks.Deployment.ManifestUtilities.DeployManifest deployManifest = null;
            // The deployment manifest is parsed only to take its entry-point path for building
            // ManifestUri.
            using (var ms = new MemoryStream(deployment.DeployManifestBytes))
            {
                deployManifest = ManifestReader.ReadManifest(ms, false) as DeployManifest;
            }
            //2: Новый манифест приложения:.
            var newManifestUri = new Uri(deployment.UpdateLocation, deployManifest.EntryPoint.TargetPath);
            // Nothing is downloaded here, so the version and entries come from the manifest bytes
            // already in the wrapper.
            var newManifest = GetCurrentManifest(deployment); //тут нужно вытаскивать из kdf существующий манифест.
            if (newManifest == null)
            {
                //Не получилось прочитать манифест.
                throw new ApplicationException(Resources.ManifestChecker_cs_003);
            }

            // This overload does not add the application manifest itself as an item, unlike the
            // normal-update overload.
            result.ManifestUri = newManifestUri.AbsoluteUri;
            result.NewVersion = new Version(newManifest.AssemblyIdentity.Version);

            //3: Формируем список файлов для обновления.
            if (previousApplicationManifest == null)
            {
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    //так как это докачки по требованию, то нужны только optional файлы.
                    //оставил группу необходимых дл докачек файлов
                    if (!string.IsNullOrEmpty(asm.TargetPath) && asm.IsOptional && asm.Group == group)
                    {
                        result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                    }
                }

                foreach (FileReference file in newManifest.FileReferences)
                {
                    // File references follow the same optional-and-group filter as assemblies,
                    // without the TargetPath check.
                    if (file.IsOptional && file.Group == group)
                    {
                        result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                    }
                }
            }
            else
            {
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    //так как это докачки по требованию, то нужны только optional файлы.
                    //оставил группу необходимых дл докачек файлов
                    if (!string.IsNullOrEmpty(asm.TargetPath) && asm.IsOptional && asm.Group == group)
                    {
                        //защита от длл шейринга   
                        var installedAssembly = previousApplicationManifest.AssemblyReferences.FindTargetPath(asm.TargetPath);
                        // Compares against the previous version on disk, so an optional file that
                        // was already fetched with the same hash is listed with Updated false.
                        if (installedAssembly == null || string.Compare(asm.Hash, installedAssembly.Hash, false) != 0)
                        {
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                        }
                        else
                        {
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = false });
                        }
                    }
                }

                //проверка файлов
                foreach (FileReference file in newManifest.FileReferences)
                {
                    // The group filter here must stay in step with the assembly loop above and
                    // with the no-baseline branch, or a group could be fetched partly.
                    if (file.IsOptional && file.Group == group)
                    {
                        var installedFile = previousApplicationManifest.FileReferences.FindTargetPath(file.TargetPath);
                        if (installedFile == null || string.Compare(file.Hash, installedFile.Hash, false) != 0)
                        {
                            result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                        }
                        else
                        {
                            //Все же и неизмененные файлы нужно проверять целостность.
                            result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = false });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Для обновления до определенной версии.
        /// </summary>
        /// <param name="deployment">Соглашение о предоставлении приложения.</param>
        /// <param name="backgroundVersion">Текущая версия фонового обновления.</param>
        /// <returns>Список файлов для закачки.</returns>
        public static DownloadItems GetDownloadItems(WrappedApplicationDeployment deployment, Version backgroundVersion)
        {
            // Targets a specific version from background updating; the online deploy info is
            // needed only for the manifest's file name.
            var deployInfo = deployment.OnlineDeployManifestInfo;
            if(deployInfo == null)
            {
                throw new ApplicationException(Resources.ManifestChecker_cs_004);
            }

            var result = new DownloadItems();

            //1: Текущий манифест приложения:
            var previousApplicationManifest = GetCurrentManifest(deployment);

            //2: Новый манифест приложения:
            var updateLocation = deployment.UpdateLocation.AbsoluteUri;
            var updateName = Path.GetFileNameWithoutExtension(updateLocation);
            var cleanDeployName = Path.GetFileName(deployInfo.EntryTargetPath);
            var deployVersion = updateName + "_" + backgroundVersion.ToString(4).Replace(".", "_");
            var targetPath = deployVersion + "/" + cleanDeployName;

            var newManifestUri = new Uri(deployment.UpdateLocation, targetPath);
            // A manifest that cannot be fetched or parsed for the requested version is fatal and
            // triggers the exception below.
            var newManifest = GetManifest(newManifestUri);
            if (newManifest == null)
            {
                throw new ApplicationException(Resources.ManifestChecker_cs_005);
            }

            // As in the on-demand overload, the application manifest is not itself added as a
            // download item.
            result.ManifestUri = newManifestUri.AbsoluteUri;
            result.NewVersion = new Version(newManifest.AssemblyIdentity.Version);

            //3: Формируем список файлов для обновления.
            //Первоначально, когда приложение не обновлялось, забираем все файлы.
            if (previousApplicationManifest == null)
            {
                // With no installed manifest, every entry is taken, including optional ones of any
                // group, since this path fetches a whole version.
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    if (!string.IsNullOrEmpty(asm.TargetPath))
                    {
                        result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                    }
                }

                foreach (FileReference file in newManifest.FileReferences)
                {
                    result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                }
            }
            else
            {
                //проверка, если previousApplicationManifest >= target, то ловим ошибку, мы обновляем только наверх.
                if (new Version(previousApplicationManifest.AssemblyIdentity.Version) >= new Version(newManifest.AssemblyIdentity.Version))
                {
                    throw new ApplicationException(Resources.ManifestChecker_cs_006);
                }

                //то есть, если есть файлы в new, которых нет в previous, то ок, дозакачиваем.
                foreach (AssemblyReference asm in newManifest.AssemblyReferences)
                {
                    if (!string.IsNullOrEmpty(asm.TargetPath))
                    {
                        // Optional entries are compared here too, so a target version with new
                        // optional files lists them as Updated.
                        var installedAssembly = previousApplicationManifest.AssemblyReferences.FindTargetPath(asm.TargetPath);
                        if (installedAssembly == null || string.Compare(asm.Hash, installedAssembly.Hash, false) != 0)
                        {
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                        }
                        else
                        {
                            result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = false });
                        }
                    }
                }

                //проверка файлов
                foreach (FileReference file in newManifest.FileReferences)
                {
                    // File references are matched by target path with no optional or TargetPath
                    // filter, covering every file the target manifest lists.
                    var installedFile = previousApplicationManifest.FileReferences.FindTargetPath(file.TargetPath);
                    if (installedFile == null || string.Compare(file.Hash, installedFile.Hash, false) != 0)
                    {
                        result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
                    }
                    else
                    {
                        result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = false });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Для обновления компонент определенной версии.
        /// </summary>
        /// <param name="updateLocation">Адрес обновления.</param>
        /// <param name="xDeployManifest">Манифест развертывания.</param>
        /// <param name="xApplicationManifest">Манифест приложения.</param>
        /// <returns>Список файлов для закачки.</returns>
        public static DownloadItems GetDownloadItems(Uri updateLocation, XDocument xDeployManifest, XDocument xApplicationManifest)
        {
            // Builds the list from manifests that the caller already holds as XML, with no network
            // or disk reads and no comparison against an installed version.
            DeployManifest deployManifest = null;
            using (var ms = new MemoryStream())
            {
                // Each XDocument is saved to memory and rewound so the ManifestUtilities reader
                // can parse it like a downloaded manifest.
                xDeployManifest.Save(ms);
                ms.Position = 0;
                deployManifest = ManifestReader.ReadManifest(ms, false) as DeployManifest;
            }

            ApplicationManifest applicationManifest = null;
            using (var ms = new MemoryStream())
            {
                xApplicationManifest.Save(ms);
                ms.Position = 0;
                applicationManifest = ManifestReader.ReadManifest(ms, false) as ApplicationManifest;
            }

            //заполняем результат на основе манифестов.
            var result = new DownloadItems();
            // The manifest address is the deployment's entry point resolved against the given
            // update location, as in the normal-update overload.
            result.ManifestUri = new Uri(updateLocation, deployManifest.EntryPoint.TargetPath).AbsoluteUri;
            result.NewVersion = new Version(applicationManifest.AssemblyIdentity.Version);
            var downloadFile = new DownloadItem(Path.GetFileName(deployManifest.EntryPoint.TargetPath), deployManifest.EntryPoint.Hash, false, null, deployManifest.EntryPoint.Size)
            {
                Updated = true,
            };
            // The entry-point manifest is listed first, using the deployment manifest's hash and
            // size, so it can be fetched and checked.
            result.Add(downloadFile);
            // Every entry, optional or not and of any group, is marked Updated, because there is
            // no baseline to compare hashes against.
            foreach (AssemblyReference asm in applicationManifest.AssemblyReferences)
            {
                if (!string.IsNullOrEmpty(asm.TargetPath))
                {
                    result.Add(new DownloadItem(asm.TargetPath + ".deploy", asm.Hash, asm.IsOptional, asm.Group, asm.Size) { Updated = true });
                }
            }

            foreach (FileReference file in applicationManifest.FileReferences)
            {
                result.Add(new DownloadItem(file.TargetPath + ".deploy", file.Hash, file.IsOptional, file.Group, file.Size) { Updated = true });
            }

            return result;
        }
        #endregion
    }
}
