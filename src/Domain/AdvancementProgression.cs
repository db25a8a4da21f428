/*
 * Reads an optional progression addon's settings and key registry through reflection, so there is
 * no compile-time dependency on it. Each method searches the loaded assemblies for its type on the
 * first call only and caches what it finds in static fields. PrivateRaids calls two boolean
 * getters on the addon's configuration singleton. HasPrivateKey checks the live key set first,
 * then a comma-separated list saved in the player's custom data. Any reflection failure makes the
 * answer false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // The Advancement Progression addon's private keys, read by type name and reflection,
    // so the rite only changes in games where the addon is installed. The addon records
    // which keys a player actually has (KeyManager.PrivateKeysList).
    internal static class AdvancementProgression
    {
        private const string ConfigType = "VentureValheim.Progression.ProgressionConfiguration";

        /// <summary>
        /// Set before the search runs, so a missing addon is searched for once rather than on every
        /// call.
        /// </summary>
        private static bool _looked;
        private static object _config;
        private static MethodInfo _privateRaids;
        private static MethodInfo _privateKeys;

        private const string KeyManagerType = "VentureValheim.Progression.KeyManager";
        private const string SavedKeys = "VV_PrivateKeys";

        private static bool _lookedKeys;
        private static PropertyInfo _instance;
        private static PropertyInfo _keysList;

        // Whether the addon is set to both private raids and private keys. False without
        // the addon.
        internal static bool PrivateRaids()
        {
            try
            {
                if (!_looked)
                {
                    _looked = true;
                    Type type = null;
                    // The first loaded assembly that defines the type wins; if none does, type
                    // stays null and every member below resolves to null.
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if ((type = assembly.GetType(ConfigType, false)) != null)
                        {
                            break;
                        }
                    }
                    // The singleton is read once and cached, so a configuration that is null at
                    // the first call makes every later call return false.
                    _config = type?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                    _privateRaids = _config?.GetType().GetMethod("GetUsePrivateRaids", Type.EmptyTypes);
                    _privateKeys = _config?.GetType().GetMethod("GetUsePrivateKeys", Type.EmptyTypes);
                }
                if (_config == null || _privateRaids == null || _privateKeys == null)
                {
                    return false;
                }
                // Both getters must return true; either one alone gives false.
                return (bool)_privateRaids.Invoke(_config, null) && (bool)_privateKeys.Invoke(_config, null);
            }
            catch (Exception)
            {
                // Because _looked stays set, clearing _config makes every later call return false
                // without reflecting again.
                _config = null;
                return false;
            }
        }

        // Whether a player has the key: the addon's registry first, with the character's
        // own custom data behind it, where the addon keeps the same set. Keys are compared
        // in lower case.
        //
        // False without the addon, and for a player it has nothing recorded for.
        internal static bool HasPrivateKey(Player player, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            // The key is lower-cased once here and compared against both the registry and the
            // saved list.
            string target = key.ToLowerInvariant();
            try
            {
                if (!_lookedKeys)
                {
                    _lookedKeys = true;
                    Type type = null;
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if ((type = assembly.GetType(KeyManagerType, false)) != null)
                        {
                            break;
                        }
                    }
                    // Unlike the configuration, only the property is cached; its value is read on
                    // every call, so a manager created after the first lookup is still found.
                    _instance = type?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                    _keysList = type?.GetProperty("PrivateKeysList", BindingFlags.Instance | BindingFlags.Public);
                }
                object instance = _instance?.GetValue(null);
                if (instance != null)
                {
                    // A value of any other type casts to null and falls through to the saved data.
                    var keys = _keysList?.GetValue(instance) as HashSet<string>;
                    if (keys != null && keys.Contains(target))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // Later calls then find no manager and go straight to the saved data.
                _instance = null;
            }
            string saved;
            // Unity's null test also covers a destroyed player; no saved entry means no key.
            if (!player || !player.m_customData.TryGetValue(SavedKeys, out saved))
            {
                return false;
            }
            // Entries are trimmed and lower-cased, so a saved "A, B ,c" matches the key "b".
            foreach (string saved_key in saved.Split(','))
            {
                if (saved_key.Trim().ToLowerInvariant() == target)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
