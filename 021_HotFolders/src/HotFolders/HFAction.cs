/*
 * Wraps one action plugin loaded from a DLL. ConnectToActionDll loads the assembly, asks its
 * PluginConnector type for the action class name, creates that class as a PluginAction_Base and
 * copies its menu metadata and variations. The other methods forward to that plugin object, first
 * stamping the current variant onto the settings, edit or run data. Clone shares the loaded
 * assembly and plugin object, so copies differ only in metadata and variant.
 */
using System.Collections.Generic;
using System.Reflection;
using HotFolders.Action;
using Utils;

namespace HotFolders
{
  public class HFAction
  {
    public string Name {get; protected set;}
    public string Description {get; protected set;}
    public string MenuGroup {get; protected set;}
    public string MenuSubgroupName {get; protected set;}
    public object Image {get; protected set;}
    public object SubgroupImage {get; protected set;}

    public List<string> variations;
    public string variant;
    public bool EnableMenuSubgroup {get;set;} = true;

    /// <summary>
    /// Must be assigned before ConnectToActionDll, which reads its free-version flag and logs
    /// failures through it.
    /// </summary>
    public Core hf;

    protected Assembly dll_asm;
    protected PluginAction_Base actionClass;

    public bool ConnectToActionDll(string filepath)
    {
      try
      {
        // Once an assembly is loaded, later calls return true at once, even for another path.
        if (dll_asm != null) return true;
        dll_asm = Assembly.LoadFile(filepath);

        System.Type connector_type = dll_asm.GetType("HotFolders.Action.PluginConnector");
        var eo = System.Activator.CreateInstance(connector_type);
        // The connector's parameterless GetClassName returns a type name that is resolved inside
        // the HotFolders.Action namespace.
        string cn = ((System.Reflection.MethodInfo)connector_type.GetMethod("GetClassName")).Invoke(eo, null) as string;
        eo = System.Activator.CreateInstance(dll_asm.GetType("HotFolders.Action." + cn));
        actionClass = eo as PluginAction_Base;
        Name = actionClass.Name;
        Description = actionClass.Description;
        MenuGroup = actionClass.MenuGroup;
        MenuSubgroupName = actionClass.MenuSubgroupName;
        Image = actionClass.Image;
        SubgroupImage = actionClass.SubgroupImage;
        variations = actionClass.variations;
        actionClass.freeVersion = hf.freeVersion;
        return true;
      }
      catch (System.Exception e)
      {
        // Any failure while loading, creating or casting is logged with the file name only, and
        // the method then returns false.
        hf.log.Error("Connect to action dll \"" + LongPath.GetFileName(filepath) + "\" failed:\n\"" + e.ToString() + "\"\n");
      }

      return false;
    }

    /// <summary>
    /// Needs a connected plugin; replaces the plugin-level name, description and image with the
    /// ones the plugin gives for this variant.
    /// </summary>
    public void SetVariant(string variant)
    {
      this.variant = variant;
      actionClass.GetVariantDescription(variant, out string name, out string desctiption, out object image);
      Name = name;
      Description = desctiption;
      Image = image;
    }

    public bool ConvertOldSettings(byte[] oldSettings, int major, int minor, ActionSettings settings)
    {
      return actionClass.ConvertOldSettings(variant, oldSettings, major, minor, settings);
    }

    public void GetSettings(ActionSettings settings, out List<string> descriptions)
    {
      settings.variant = variant;
      actionClass.GetSettings(settings, out descriptions);
    }

    public bool CanBeLastActionInChain(ActionSettings settings)
    {
      return actionClass.CanBeLastActionInChain(settings);
    }

    public bool EditSettings(EditSettingsData esdata)
    {
      esdata.variant = variant;
      esdata.settings.variant = variant;
      return actionClass.EditSettings(esdata);
    }

    public RC Run(RunData rdata)
    {
      rdata.variant = variant;
      return actionClass.Run(rdata);
    }

    public HFAction Clone()
    {
      return new HFAction() {Name = Name,
                             Description = Description,
                             MenuGroup = MenuGroup,
                             MenuSubgroupName = MenuSubgroupName,
                             Image = Image,
                             SubgroupImage = SubgroupImage,
                             variations = variations,
                             variant = variant,
                             hf = hf,
                             dll_asm = dll_asm,
                             actionClass = actionClass};
    }
  }
}
