/*
 * Loads per-tenant settings from configs.json in the application's base directory, keeping only
 * entries whose Active flag is true. The list is held in a static field shared by every instance
 * until a refresh is forced. Each Config builds one CrmManager from its CRM credentials on first
 * request and reuses it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CrmCsvImporterLibrary
{
    public class Config
    {
        public bool? Active { get; set; }
        public string? Name { get; set; }

        public string? CrmUrl { get; set; }
        public string? CrmUsername { get; set; }
        public string? CrmPassword { get; set; }
        public string? CrmAPIKey { get; set; }

        public string? KivraClientId { get; set; }
        public string? KivraClientSecret { get; set; }
        public string? KivraTenantKey { get; set; }

        public const string ResourcePathForAccessCodeUpdater = "update-fortnox-vouchers-access-code";

        private CrmManager? _crmManager;
        private static List<Config>? _cachedConfigList;

        public static List<Config> GetConfigList(bool forceRefreshFromFile = false)
        {
            // The file is read only on the first call or when forceRefreshFromFile is true, so
            // edits to it go unseen until a forced refresh.
            if (_cachedConfigList == null || forceRefreshFromFile)
            {
                using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "configs.json"));
                // Entries with Active null or false are dropped; a JSON null yields null here and
                // triggers the exception below, while an empty array gives an empty list.
                var configList = JsonSerializer.Deserialize<List<Config>>(stream)
                    ?.Where(x => x.Active == true)?.ToList();

                if (configList == null)
                    throw new Exception("No configs could be deserialized");

                _cachedConfigList = configList;
            }

            return _cachedConfigList;
        }

        public CrmManager GetCrmManager()
        {
            // The manager is created once per instance, so later changes to the Crm properties do
            // not affect the manager already returned.
            _crmManager ??= new CrmManager(
                Helpers.EnsureNotNull(CrmUrl, nameof(CrmUrl)),
                Helpers.EnsureNotNull(CrmUsername, nameof(CrmUsername)),
                Helpers.EnsureNotNull(CrmPassword, nameof(CrmPassword)),
                true,
                false,
                true
            );

            return _crmManager;
        }
    }
}
