/*
 * Holds one action's settings and derives a default output folder from the hot folder of the
 * action's rule.
 */
using System.Collections.Generic;

namespace HotFolders
{
    public class ActionSettings
    {
        public string variant;
        public string settings;
        public Dictionary<string, object> embeddedFiles;// helpers data
        public bool canBeLastActionInChain;
        public Rule rule;
        public SerializableSettings ss;

        /// <summary>
        /// Uses an "Output" folder inside the hot folder's parent, and falls back to Documents when
        /// there is no rule or the hot folder has no parent.
        /// </summary>
        public string GetDefaultOutputFolder()
        {
            if (rule != null)
            {
                var upperdir = Utils.FSExtensions.GetPrevLevelFolder(rule.HotFolder);
                if (upperdir == null)
                    return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                else
                    return Utils.LongPath.Combine(upperdir, "Output");
            }
            else
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        }
        public void Assign(ActionSettings rhs)
        {
            variant = rhs.variant;
            settings = rhs.settings;
            // A new dictionary is made, so adding or removing keys on the copy leaves rhs
            // untouched; the values inside it, rule and ss stay shared references.
            embeddedFiles = rhs.embeddedFiles == null ? null : new Dictionary<string, object>(rhs.embeddedFiles);
            canBeLastActionInChain = rhs.canBeLastActionInChain;
            rule = rhs.rule;
            ss = rhs.ss;
        }
        /// <summary>
        /// Clone is Assign onto a fresh instance, so it has the same mix of new dictionary and
        /// shared references.
        /// </summary>
        public ActionSettings Clone()
        {
            var rv = new ActionSettings();
            rv.Assign(this);
            return rv;
        }
    }
}
