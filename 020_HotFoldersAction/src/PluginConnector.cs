/*
 * Registers the Edit plugin and routes its work to sub-actions. PluginConnector reports the name
 * of the plugin class. Edit_Action declares five variants and, for settings, editing, running and
 * converting old settings, creates the sub-action matching the variant and forwards the call to
 * it. Unknown variants get fallback values instead of a sub-action.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using HotFolders;
using TaskProcessor.Communicator;
using Utils.Localization;
using Utils;

namespace HotFolders.Action
{
    public class PluginConnector
    {
        /// <summary>
        /// Must have the same name as class derived from PluginAction_Base
        /// </summary>
        public string GetClassName()
        {
            return typeof(Edit_Action).Name;
        }
    }

    public class Edit_Action : PluginAction_Base
    {
        /// <summary>
        /// Filled in the constructor from the Edit assembly's resource dictionary and passed to
        /// every sub-action. Image lookups return null when a key is absent.
        /// </summary>
        readonly private ResourceDictionary resources = new ResourceDictionary();


        public override string Name
        {
            get
            {
                // Name and Description are empty here; the per-variant texts come from
                // GetVariantDescription.
                return "";
            }
        }

        public override string Description
        {
            get
            {
                return "";
            }
        }


        public override string MenuGroup
        {
            get
            {
                return JobMenuGroup.MG_3.ToString();
            }
        }

        public override string MenuSubgroupName
        {
            get
            {
                return T._("Edit");
            }
        }

        public override object Image
        {
            get { return null; }
        }

        public override object SubgroupImage
        {
            get { return resources.Contains("Subgroup_img") ? resources["Subgroup_img"] : null; }
        }

        /// <summary>
        /// The variant keys, compared against ActionSettings.variant in SubAction and against the
        /// variant argument in GetVariantDescription.
        /// </summary>
        internal const string varCrop = "crop";
        internal const string varRename = "rename";
        internal const string varResize = "resize";
        internal const string varRotate = "rotate";
        internal const string varInsertFile = "insertFile";

        public Edit_Action()
        {
            // The variations list holds the same five keys handled by SubAction and
            // GetVariantDescription.
            variations = new List<String>() { varCrop, varRename, varResize, varRotate, varInsertFile };
            resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/Edit;component/res/resourcedictionary.xaml", UriKind.Absolute) });
        }

        /// <summary>
        /// Creates a new sub-action instance on each call, sharing the resources dictionary.
        /// Unknown variants return null, which callers turn into fallback results with ?. and ??.
        /// </summary>
        private PluginAction_Base SubAction(ActionSettings settings)
        {
            switch (settings.variant)
            {
                case varCrop: return new Crop_SubAction(resources);
                case varRename: return new Rename_SubAction(resources);
                case varResize: return new Resize_SubAction(resources);
                case varRotate: return new Rotate_SubAction(resources);
                case varInsertFile: return new InsertFile_SubAction(resources);
            }
            return null;
        }

        public override void GetSettings(ActionSettings settings, out List<string> descriptions)
        {
            // For an unknown variant every description is "?", as in GetVariantDescription.
            descriptions = new List<string>() { "?", "?", "?" };
            // A recognised sub-action replaces the "?" list with its own descriptions.
            SubAction(settings)?.GetSettings(settings, out descriptions);
        }
        public override bool EditSettings(EditSettingsData esdata)
        {
            // Returns false when the variant is unknown.
            return SubAction(esdata.settings)?.EditSettings(esdata) ?? false;
        }
        public override RC Run(RunData rdata)
        {
            // Returns RC.InvalidArgument when the job's variant is unknown.
            return SubAction(rdata.jobSettings)?.Run(rdata) ?? RC.InvalidArgument;
        }
        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            // The sub-action is chosen by curSettings.variant, not by the variant argument.
            return SubAction(curSettings)?.ConvertOldSettings(variant, oldSettings, major, minor, curSettings) ?? false;
        }
        public override void GetVariantDescription(string variant, out string name, out string description, out object image)
        {
            // Every case sets all three outputs. The name is the variant key itself, and the image
            // comes from a resource named after the variant.
            switch (variant)
            {
                case varCrop:
                    {
                        name = varCrop;
                        description = T._("Crop document");
                        image = resources.Contains("Crop_img") ? resources["Crop_img"] : null;
                    }
                    break;

                case varRename:
                    {
                        name = varRename;
                        description = T._("Rename document");
                        image = resources.Contains("Rename_img") ? resources["Rename_img"] : null;
                    }
                    break;

                case varResize:
                    {
                        name = varResize;
                        description = T._("Resize document");
                        image = resources.Contains("Resize_img") ? resources["Resize_img"] : null;
                    }
                    break;

                case varRotate:
                    {
                        name = varRotate;
                        description = T._("Rotate document");
                        image = resources.Contains("Rotate_img") ? resources["Rotate_img"] : null;
                    }
                    break;

                case varInsertFile:
                    {
                        name = varInsertFile;
                        description = T._("Insert file");
                        image = resources.Contains("InsertFile_img") ? resources["InsertFile_img"] : null;
                    }
                    break;

                // An unknown variant gives "?" as the description, an empty name and no image.
                default: description = "?"; name = ""; image = null; break;

            }
        }
    }
}
