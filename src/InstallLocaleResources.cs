/*
 * Loads localized string resources from the plugin's XML locale files into the locale string
 * resource table, and later removes them by a name mask. PrepareAsync reads every matching file
 * into a case-insensitive map from resource name to per-culture values. It then fetches the
 * existing rows for those names in one query and decides, for each store language, whether to
 * insert, overwrite or leave each row. InstallAsync and UpdateAsync differ only in whether
 * existing rows are overwritten, while UnInstallAsync deletes without reading any file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using System.Xml;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    public class InstallLocaleResources
    {
        /// <summary>
        /// One value read from a locale file, tagged with the culture code taken from that file's
        /// name.
        /// </summary>
        private class LanguageResourceModel
        {
            public string LanguageCulture { get; set; }

            public string ResourceValue { get; set; }
        }

        /// <summary>
        /// Does nothing when there are no languages or no file yields a resource. With
        /// isUpdateIfFound false, rows already present keep their value and only missing ones are
        /// inserted.
        /// </summary>
        private static async Task PrepareAsync(bool isUpdateIfFound)
        {
            List<string> resourceNames;

            var basePath = $"{PluginLog.Folder}/Locales";
            var languageService = EngineContext.Current.Resolve<ILanguageService>();

            var resourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();

            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var allLanguages = await languageService.GetAllLanguagesAsync(true);

            if (allLanguages.Any())
            {
                // Keys compare case-insensitively, so the same name in different casing across
                // files merges into one entry.
                var resourcesFiles = new Dictionary<string, List<LanguageResourceModel>>(StringComparer.OrdinalIgnoreCase);

                // Searches the Locales subfolder of the plugin folder recursively, matching only
                // XML files whose names start with the shared prefix.
                foreach (var filePath in fileProvider.EnumerateFiles(fileProvider.MapPath(basePath), $"{PluginLog.SystemName2All}*.xml", true))
                {
                    var fileName = Path.GetFileName(filePath);
                    // The length check keeps the Substring below in range, since five characters
                    // from index 10 need at least 15.
                    if (fileName.StartsWith(PluginLog.SystemName2All, StringComparison.InvariantCultureIgnoreCase) && fileName.Length >= 19)
                    {
                        // Used as the culture code and later compared case-insensitively with each
                        // language's culture.
                        var langCulture = fileName.Substring(10, 5);

                        var resourceName = string.Empty;

                        using (var reader = new XmlTextReader(filePath))
                        {
                            while (reader.Read())
                            {
                                switch (reader.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        // The name is held until the next text or end node. The
                                        // continue resumes the while loop, so a blank Name keeps
                                        // whatever name is current.
                                        if (reader.Name == "PluginResource")
                                        {
                                            var resNameAttribute = reader.GetAttribute("Name");

                                            if (string.IsNullOrWhiteSpace(resNameAttribute))
                                            {
                                                continue;
                                            }

                                            resourceName = resNameAttribute.Trim();
                                        }

                                        break;

                                    case XmlNodeType.Text:
                                    case XmlNodeType.CDATA:
                                        // Only the first non-blank text or CDATA node after a
                                        // named element is stored. The name is cleared right
                                        // afterwards, so later text nodes and text after an end
                                        // tag are ignored.
                                        if (!string.IsNullOrWhiteSpace(reader.Value) && !string.IsNullOrWhiteSpace(resourceName))
                                        {
                                            var languageResourceModel = new LanguageResourceModel
                                            {
                                                LanguageCulture = langCulture,

                                                ResourceValue = reader.Value.Trim()
                                            };

                                            // Each file appends its value to the resource's list.
                                            // For example, files for two cultures that both define
                                            // Key give Key → [first culture value, second culture
                                            // value].
                                            if (resourcesFiles.TryGetValue(resourceName, out var e))
                                            {
                                                e.Add(languageResourceModel);
                                            }
                                            else
                                            {
                                                resourcesFiles[resourceName] = new List<LanguageResourceModel>
                                            {
                                                languageResourceModel
                                            };
                                            }
                                        }

                                        resourceName = string.Empty;

                                        break;

                                    case XmlNodeType.EndElement:
                                        resourceName = string.Empty;
                                        break;
                                }
                            }
                        }
                    }
                }

                if (resourcesFiles.Count > 0)
                {
                    resourceNames = resourcesFiles.Keys.ToList();

                    // One query loads all existing rows for the file names. The lookup keys are
                    // lower-cased, so matching in C# ignores case.
                    var existingResources = resourceRepository.Table
                        .Where(r => resourceNames.Contains(r.ResourceName))
                        .ToList()
                        .ToLookup(r => (resourceName: r.ResourceName.ToLowerInvariant(), languageId: r.LanguageId));

                    var resToInsert = new List<LocaleStringResource>();
                    var entitiesToUpdate = new List<LocaleStringResource>();

                    // Every resource is considered for every language, not just for the cultures
                    // that have files.
                    foreach (var (resName, resLangs) in resourcesFiles)
                    {
                        foreach (var lang in allLanguages)
                        {
                            // Falls back to the first value read from any file. A resource defined
                            // only in an es-ES file is therefore also stored for an en-US
                            // language, with the Spanish text.
                            var resValue = resLangs.FirstOrDefault(l => l.LanguageCulture.Equals(lang.LanguageCulture, StringComparison.InvariantCultureIgnoreCase))?.ResourceValue
                                ?? resLangs.FirstOrDefault()?.ResourceValue;

                            if (string.IsNullOrWhiteSpace(resValue))
                            {
                                continue;
                            }

                            // Keyed by lower-cased name and language id; if several rows match,
                            // the first is used.
                            var existingResource = existingResources[(resName.ToLowerInvariant(), lang.Id)].FirstOrDefault();

                            if (existingResource is null)
                            {
                                resToInsert.Add(new LocaleStringResource
                                {
                                    LanguageId = lang.Id,

                                    ResourceName = resName,

                                    ResourceValue = resValue
                                });
                            }
                            else
                            {
                                // Existing rows are changed in place and saved in one batch below.
                                if (isUpdateIfFound)
                                {
                                    existingResource.ResourceValue = resValue;

                                    entitiesToUpdate.Add(existingResource);
                                }
                            }
                        }
                    }

                    // Inserts and updates each go out as one batch call, with inserts first.
                    if (resToInsert.Any())
                    {
                        await resourceRepository.InsertAsync(resToInsert, true);
                    }

                    if (entitiesToUpdate.Any())
                    {
                        await resourceRepository.UpdateAsync(entitiesToUpdate, true);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites existing values with the file contents.
        /// </summary>
        public static async Task InstallAsync()
        {
            await PrepareAsync(isUpdateIfFound: true);
        }

        /// <summary>
        /// Only adds resources missing for some language, and keeps existing values.
        /// </summary>
        public static async Task UpdateAsync()
        {
            await PrepareAsync(isUpdateIfFound: false);
        }

        /// <summary>
        /// Removes every resource whose name contains the mask anywhere, not only as a prefix. The
        /// blank check matters because an empty mask would match every row.
        /// </summary>
        public static async Task UnInstallAsync(string languageResourceMask)
        {
            if (!string.IsNullOrWhiteSpace(languageResourceMask))
            {
                var repository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();

                var resources = repository.Table.Where(r => r.ResourceName.Contains(languageResourceMask)).ToList();

                foreach (var resource in resources)
                {
                    // Each row is deleted with its own call.
                    await repository.DeleteAsync(resource, true);
                }
            }
        }
    }
}
