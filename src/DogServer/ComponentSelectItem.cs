/*
 * Lets a property grid edit a list of ComponentInfo through a modal checklist of every component
 * in XDogServer.instance.components. Items whose componentguid is in the current list start
 * checked, and one button per configured component version re-checks the list by component name.
 * Confirming builds a new list from the checked items, while cancelling returns the original
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using LORMELIN.Algorithms;
using LORMELIN.ComponentModel;
using LORMELIN.Windows.Forms;

namespace DogServer
{
    class ComponentSelectItem : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var editorService = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            if (editorService != null)
            {
                // Stays null when the value is not a List<ComponentInfo>, and then the predicate
                // below leaves every item unchecked.
                var cis = value as List<ComponentInfo>;

                using var dialog = new SelectItemForm<ComponentInfo>();
                var componentVersions = XDogServer.instance.configFile.config.componentVersions;

                // Each button captures its own cv, so a click checks exactly the items whose name
                // appears in that version's componentNames.
                dialog.DrawButtons( componentVersions.Count, (i,b) =>
                {
                    var cv = componentVersions[i];
                    b.Text = cv.versionName;
                    b.Click += (s, e) => {
                        Console.WriteLine((s as Button).Text);
                        dialog.UpdateCheckedItems((lvi,ci)=> cv.componentNames.Contains(ci.name));
                    };
                }, 10);

                // The predicate sets each item's starting check state by matching componentguid
                // against every entry of the current list.
                if (dialog.ShowDialog(XDogServer.instance.components, ci =>
                {
                    if (cis == null || cis.Count == 0)
                    {
                        return false;
                    }

                    foreach (var c in cis)
                    {
                        if (c.componentguid == ci.componentguid)
                        {
                            return true;
                        }
                    }
                    return false;
                }) == DialogResult.OK)
                {
                    // New ComponentInfo objects are built with only componentguid, fullname and
                    // name, so the property receives a fresh list.
                    return dialog.checkedList.Select(ci => new ComponentInfo { componentguid = ci.componentguid, fullname = ci.fullname, name = ci.name }).ToList();
                }
            }
            return value;
        }
    }
}
