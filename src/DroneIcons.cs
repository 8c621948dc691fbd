/*
 * Finds the two drone skill icons by display name and copies them onto the DroneSkills
 * definitions. The lookup runs lazily, the first time either property is read. Resolve walks the
 * skill definitions, first from the Drone Tech body's skill families and then, only if an icon is
 * still missing, from the whole catalog. Consider keeps the first icon whose English name, after
 * Normalize, matches one of the two targets.
 */
using RoR2;
using RoR2.Skills;
using System.Text;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    // Icons for the drone skills, borrowed once from the Operator skills with matching
    // English names, first on the Drone Tech body and then in the whole skill catalog.
    internal static class DroneIcons
    {
        private static Sprite disconnect;
        private static Sprite teleport;
        /// <summary>
        /// Never reset, so an icon not found on the first lookup stays null for the rest of the
        /// process.
        /// </summary>
        private static bool resolved;

        /// <summary>
        /// Reading either property triggers the shared lookup, and the value may still be null
        /// afterwards.
        /// </summary>
        public static Sprite Disconnect { get { Resolve(); return disconnect; } }
        public static Sprite Teleport { get { Resolve(); return teleport; } }

        private static void Resolve()
        {
            if (resolved)
            {
                return;
            }

            // Set before searching so a failed lookup is not retried and each warning is logged at
            // most once.
            resolved = true;

            Language language = Language.english;
            if (language != null && !language.stringsLoaded)
            {
                // Loading the English strings lets tokens resolve to English names, so matching
                // does not depend on the player's chosen language.
                language.LoadStrings();
            }

            GameObject drone = BodyCatalog.FindBodyPrefab("DroneTechBody");
            if (drone)
            {
                foreach (GenericSkill skill in drone.GetComponents<GenericSkill>())
                {
                    SkillFamily family = skill.skillFamily;
                    // Slots without a family or variant list contribute nothing.
                    if (family == null || family.variants == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < family.variants.Length; i++)
                    {
                        Consider(family.variants[i].skillDef, language);
                    }
                }
            }

            // Fall back to every skill if the Drone Tech body didn't supply both icons.
            if (!disconnect || !teleport)
            {
                // Icons already found are left alone by Consider, so this pass only fills
                // whichever one is missing.
                foreach (SkillDef def in SkillCatalog.allSkillDefs)
                {
                    Consider(def, language);
                }
            }

            if (!disconnect)
            {
                Log.Warn("Couldn't find Operator's Ejection Core icon for drone Disconnect.");
            }

            if (!teleport)
            {
                Log.Warn("Couldn't find Operator's ADMIN-OVERRIDE icon for drone Teleport.");
            }

            // The drone definitions keep their own icon when no match was found.
            if (disconnect)
            {
                DroneSkills.Disconnect.icon = disconnect;
            }

            if (teleport)
            {
                DroneSkills.Teleport.icon = teleport;
            }
        }

        private static void Consider(SkillDef def, Language language)
        {
            // Definitions without an icon or a name token can't supply anything.
            if (!def || !def.icon || string.IsNullOrEmpty(def.skillNameToken))
            {
                return;
            }

            // Without a language the raw token is normalized instead, e.g. a localized "Ejection
            // Core" becomes "EJECTIONCORE".
            string name = Normalize(language != null ? language.GetLocalizedStringByToken(def.skillNameToken) : def.skillNameToken);
            // The first match wins, and the else branch means a single definition fills at most
            // one of the two icons.
            if (!disconnect && name == "EJECTIONCORE")
            {
                disconnect = def.icon;
            }
            else if (!teleport && name == "ADMINOVERRIDE")
            {
                teleport = def.icon;
            }
        }

        // Comparing upper-cased letters only means spacing and punctuation such as the
        // hyphen in "ADMIN-OVERRIDE" don't matter.
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty result never equals either target name.
                return "";
            }

            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsLetter(value[i]))
                {
                    builder.Append(char.ToUpperInvariant(value[i]));
                }
            }

            return builder.ToString();
        }
    }
}
