/*
 * Builds and runs the modpacks page of the Remix config menu. Initialize places the action
 * buttons, a scrollable list of ModpackRect entries, a title and a settings panel on the given
 * OpTab, then subscribes to ModpacksManager events. Update is hooked to the tab's OnPreUpdate;
 * each frame it carries out a pending deletion, records the hovered modpack and greys the settings
 * panel whenever no modpack is being edited. RefreshModpacksList rebuilds the entries when the
 * manager's list changes or editing ends. The other methods return early until Initialize has set
 * Tab.
 */
using Menu;
using Menu.Remix;
using Menu.Remix.MixedUI;
using RWCustom;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Modpacks
{
    internal static class ModpacksUI
    {
        private static OpTab Tab;
        private static OpScrollBox ModpacksList;
        /// <summary>
        /// One entry per modpack, sorted by name; null until the first refresh and replaced as a
        /// whole on each later refresh.
        /// </summary>
        public static ModpackRect[] ModpackRects;

        /// <summary>
        /// The panel elements that Update recolours or greys out each frame; the panel's background
        /// rect is not in this array.
        /// </summary>
        private static UIelement[] ModpackSettingsElements;
        private static OpTextBox ModpackNameTextBox;

        private static bool GreyedOut;

        /// <summary>
        /// Set each frame to the modpack of the first rect under the mouse, or null when the mouse
        /// is over none.
        /// </summary>
        public static Modpack HovoredModpack;
        /// <summary>
        /// Set by the delete confirmation callback and cleared by the next Update, which does the
        /// actual deletion.
        /// </summary>
        private static bool RequestModpackDeletion;

        public static bool IsOpen;
        /// <summary>
        /// Each call adds another set of elements to the tab and another subscription to each
        /// manager event.
        /// </summary>
        public static void Initialize(OpTab opTab)
        {
            Tab = opTab;
            Tab.OnPreUpdate += Update;

            ModpacksManager.OnModpacksListChanged += (_, _) =>
            {
                RefreshModpacksList();
            };

            ModpacksManager.OnStartEditModpack += ModpacksManager_OnStartEditModpack;
            ModpacksManager.OnEndEditModpack += ModpacksManager_OnEndEditModpack;

            // The four buttons form a 2x2 grid at x 250 and 405, y 0 and 40, just below the
            // settings panel, which starts at y 80.
            var newFromSelectedButton = new OpSimpleButton(new(250, 0), new Vector2(145f, 30f), "NEW FROM SELECTED")
            {
                description = "Creates a new modpack from the currently selected mods"
            };
            newFromSelectedButton.OnClick += _ =>
            {
                var newModpack = ModpacksManager.NewModpackFromSelected();
                // The new modpack is opened for editing at once, so the settings panel applies to
                // it.
                ModpacksManager.StartEditModpack(newModpack);
            };

            var newEmptyButton = new OpSimpleButton(new(405, 0), new Vector2(145f, 30f), "NEW EMPTY")
            {
                description = "Creates a new empty modpack"
            };
            newEmptyButton.OnClick += _ =>
            {
                var newModpack = ModpacksManager.NewEmptyModpack();
                ModdingMenu.instance.ShowAlert("Created new empty modpack!");
                ModpacksManager.StartEditModpack(newModpack);
            };

            var importCollectionButton = new OpSimpleButton(new(250, 40), new Vector2(145f, 30f), "IMPORT COLLECTION")
            {
                description = "Imports a Steam collection as a new modpack"
            };

            importCollectionButton.OnClick += _ => 
            {
                // Any dialog already open is closed first, because modCalledDialog is then
                // overwritten with the new one.
                ModdingMenu.instance._CloseModCalledDialog();
                Vector2 size = new Vector2(400f, 200f);
                // The x term reduces to 683 - size.x / 2 whatever the screen width: at 1366 it is
                // 683 - 200 + 0 = 483, and at 1920 it is 960 - 200 - 277 = 483. The dialog is
                // therefore centred in a 1366x768 space, at x 483 and y 384 - 100 = 284.
                var dialog = new ImportCollectionDialogBox("", 
                    new Vector2
                    (
                         Custom.rainWorld.options.ScreenSize.x / 2f
                        - size.x / 2f
                        + (1366f - Custom.rainWorld.options.ScreenSize.x) / 2f, 384f - size.y / 2f
                    ), size, true);

                ModdingMenu.instance.modCalledDialog = dialog;
                ModdingMenu.instance.modCalledDialogActions = new Action[1]; 
                // The dialog is added to the first menu page's sub-objects so it becomes part of
                // that page.
                ModdingMenu.instance.pages[0].subObjects.Add(dialog);
            };

            var importCodeButton = new OpSimpleButton(new(405, 40), new Vector2(145f, 30f), "IMPORT CODE")
            {
                description = "Imports a modpack from a modpack code"
            };
            importCodeButton.Update();
            importCodeButton.GrafUpdate(0f);
            // This button gets no click handler and stays greyed out.
            importCodeButton.greyedOut = true;

            Tab.AddItems(newFromSelectedButton, newEmptyButton, importCollectionButton, importCodeButton);

            // The list must exist before the settings panel is built, because ModpacksManager
            // events refresh it.
            AddModpacksList();
            AddTitle();


            var applyButton = new OpSimpleButton(new Vector2(0, 0f), new Vector2(200f, 30f), "APPLY MODPACKS")
            {
                soundClick = SoundID.MENU_Switch_Page_In
            };
            Tab.AddItems(applyButton);

            applyButton.OnClick += _ =>
            {
                // The query is lazy. It runs when SelectModsFromModpacks enumerates it and yields
                // the selected modpacks in list order, which is sorted by name.
                var selectedModpacks = ModpackRects
                    .Where(x => x.Selected)
                    .Select(x => x.Modpack);
                ModpacksManager.SelectModsFromModpacks(selectedModpacks);
            };

            var selectAllButton = new OpSimpleButton(new(0, 40), new Vector2(95f, 30f), "SELECT ALL");
            var deselectAllButton = new OpSimpleButton(new(105, 40), new Vector2(95f, 30f), "DESELECT ALL");

            selectAllButton.OnClick += _ =>
            {
                // The rect array is null until the list has been built once.
                if (ModpackRects == null) return;
                foreach (ModpackRect modpackRect in ModpackRects)
                {
                    modpackRect.Selected = true;
                }
            };

            deselectAllButton.OnClick += _ =>
            {
                if (ModpackRects == null) return;
                foreach (ModpackRect modpackRect in ModpackRects)
                {
                    modpackRect.Selected = false;
                }
            };

            Tab.AddItems(selectAllButton, deselectAllButton);

            // Settings panel
            AddSettingsPanel();
        }
        /// <summary>
        /// The panel fills x 250 to 550 and y 80 to 450. Everything except the background rect is
        /// kept in ModpackSettingsElements, so Update can grey it out.
        /// </summary>
        private static void AddSettingsPanel()
        {
            if (Tab == null) return;

            var rect = new OpRect(new(250f, 80), new Vector2(300f, 370f), 0.3f);

            var settingsLabel = new OpLabel(new(250f, 400f), new Vector2(300f, 50f), "Modpack Settings", FLabelAlignment.Center, true);

            var settingsLabelDivider = new OpImage(new(400f, 400f), "listDivider")
            {
                anchor = new(0.5f, 0f),
                scale = new(1.5f, 1f)
            };

            var modpackNameLabel = new OpLabel(new(270, 360), new Vector2(100f, 24f), "Name", FLabelAlignment.Left);

            // The text box is bound to a configurable from ConfigDummies, not to a setting in
            // OptionsMenu. Its value reaches the modpack only through OnValueUpdate.
            ModpackNameTextBox = new OpTextBox(ConfigDummies.GetDummy<string>(), new(340, 360), 190f)
            {
                allowSpace = true,
                accept = OpTextBox.Accept.StringASCII
            };

            ModpackNameTextBox.OnValueUpdate += (_, value, oldValue) =>
            {
                // Only real changes count, and nothing is written when no modpack is being edited.
                if (value == oldValue) return;

                if (ModpacksManager.CurrentEditedModpack == null) return;
                ModpacksManager.CurrentEditedModpack.Name = value;
            };

            var stopEditingButton = new OpSimpleButton(new(270f, 100f), new(125f, 30f), "STOP EDITING")
            {
                description = "Stop editing this modpack"
            };
            stopEditingButton.OnClick += _ => ModpacksManager.EndEditModpack();

            var deleteModpackButton = new ColoredButton(new(405f, 100f), new(125f, 30f), new Color(0.85f, 0.35f, 0.4f), "DELETE")
            {
                description = "Delete this modpack"
            };

            deleteModpackButton.OnClick += _ =>
            {
                // The Yes callback only sets a flag. The next Update then deletes whichever
                // modpack is being edited at that moment.
                Menu.Remix.ConfigConnector.CreateDialogBoxYesNo("Are you sure you want to delete this modpack?", () =>
                {
                    RequestModpackDeletion = true;
                });
            };

            var moreSettingsLabel = new OpLabel(new(250, 250), new(300, 24), "More settings will be added later.");

            ModpackSettingsElements = new UIelement[]
            {
                settingsLabel, settingsLabelDivider, modpackNameLabel, ModpackNameTextBox,
                stopEditingButton, deleteModpackButton, moreSettingsLabel
            };

            // Each focusable element gets one logic and one graphics update before it is added to
            // the tab.
            foreach (UIelement element in ModpackSettingsElements)
            {
                if (element is UIfocusable focusable)
                {
                    focusable.Update();
                    focusable.GrafUpdate(0);
                }
            }

            Tab.AddItems(rect);
            Tab.AddItems(ModpackSettingsElements);
        }
        private static void AddModpacksList()
        {
            if (Tab == null) return;

            // The box covers x 0 to 200 and y 80 to 600. The starting content size of 560 is
            // replaced by RefreshModpacksList right after.
            ModpacksList = new OpScrollBox(new(0f, 80f), new(200f, 520f), 560f,
                false, true, true);

            Tab.AddItems(ModpacksList);

            RefreshModpacksList();

            // Scrolling happens after the refresh, once the final content size is known.
            ModpacksList.ScrollToTop(true);
        }
        private static void AddTitle()
        {
            if (Tab == null) return;

            var position = new Vector2(200f, 450f);
            var title = new OpImage(position, "ModpacksTitle");
            // Shadow and title share one position, and the shadow is added first.
            var shadow = new OpImage(position, "ModpacksShadow");

            // Only the title sprite gets the MenuText shader; the shadow keeps its default one.
            title.sprite.shader = Custom.rainWorld.Shaders["MenuText"];

            Tab.AddItems(shadow, title);

            var versionLabel = new OpLabel(new(410, 580), new(200f, 30f),
               "v2.1.2 By Solvifen", FLabelAlignment.Right)
            {
                verticalAlignment = OpLabel.LabelVAlignment.Top
            };

            Tab.AddItems(versionLabel);
        }
        /// <summary>
        /// Copies the edited modpack's name into the text box and scrolls the list to the rect
        /// showing that modpack.
        /// </summary>
        private static void ModpacksManager_OnStartEditModpack(object sender, EventArgs e)
        {
            if (ModpacksManager.CurrentEditedModpack == null) return;

            if (ModpackNameTextBox == null) return;
            ModpackNameTextBox.value = ModpacksManager.CurrentEditedModpack.Name;

            var editedRect = ModpackRects.First(x => x.Modpack == ModpacksManager.CurrentEditedModpack);
            if (editedRect != null)
                OpScrollBox.ScrollToChild(editedRect, false);
        }
        /// <summary>
        /// Clears the name box and rebuilds the list, so a rename during editing shows up in the
        /// name-sorted order.
        /// </summary>
        private static void ModpacksManager_OnEndEditModpack(object sender, EventArgs e)
        {
            if (ModpackNameTextBox == null) return;
            ModpackNameTextBox.value = "";

            RefreshModpacksList();
        }
        /// <summary>
        /// Runs before each tab update, in this order: pending deletion, hover tracking, then
        /// greying of the settings panel.
        /// </summary>
        private static void Update()
        {
            if (RequestModpackDeletion)
            {
                if (ModpacksManager.CurrentEditedModpack != null)
                {
                    ModpacksManager.DeleteModpack(ModpacksManager.CurrentEditedModpack);
                }
                RequestModpackDeletion = false;
            }

            HovoredModpack = null;
            if (ModpackRects != null)
            {
                foreach (ModpackRect modpackRect in ModpackRects)
                {
                    if (modpackRect.MouseOver)
                    {
                        HovoredModpack = modpackRect.Modpack;
                        break;
                    }
                }
            }

            if (ModpackSettingsElements  != null)
            {
                // The greyed colour is rgbMediumGrey darkened by MidToVeryDark and then made grey
                // by Greyscale. The normal colour is plain rgbMediumGrey.
                GreyedOut = ModpacksManager.CurrentEditedModpack == null;
                var color = GreyedOut ?
                    MenuColorEffect.Greyscale(MenuColorEffect.MidToVeryDark(MenuColorEffect.rgbMediumGrey)) : 
                    MenuColorEffect.rgbMediumGrey;

                foreach (UIelement element in ModpackSettingsElements)
                {
                    // Labels and images get the colour, and focusable elements get the greyedOut
                    // flag instead.
                    if (element is OpLabel label)
                    {
                        label.color = color;
                    }
                    else if (element is UIfocusable focusable)
                    {
                        focusable.greyedOut = GreyedOut;
                    }
                    else if (element is OpImage image)
                    {
                        image.color = color;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the old rects and their children from both the tab and the scroll box, then
        /// builds one new rect per modpack sorted by name and adds them and their children back to
        /// both.
        /// </summary>
        public static void RefreshModpacksList()
        {
            if (ModpacksList == null) return;
            if (Tab == null) return;

            if (ModpackRects != null)
            {
                Tab.RemoveItems(ModpackRects);
                OpScrollBox.RemoveItemsFromScrollBox(ModpackRects);

                foreach (ModpackRect modpackRect in ModpackRects)
                {
                    Tab.RemoveItems(modpackRect.Children);
                    OpScrollBox.RemoveItemsFromScrollBox(modpackRect.Children);
                }
            }

            var modpacksCount = ModpacksManager.Modpacks.Count;
            ModpackRects = new ModpackRect[modpacksCount];


            // The content height is 10 plus (rect height + 10) for each modpack, but never less
            // than the visible 520. For example, with a rect height of 50 and 12 modpacks it is 10
            // + 60 * 12 = 730.
            ModpacksList.contentSize = Math.Max(10 + (ModpackRect.SIZE.y + 10) * modpacksCount, ModpacksList.size.y);

            Modpack[] modpacksSorted = ModpacksManager.Modpacks.OrderBy(x => x.Name).ToArray();
            for (int i = 0; i < modpacksCount; i++)
            {
                var modpack = modpacksSorted[i];

                // Rects stack down from the top of the content with 10-pixel gaps. With the
                // example above, index 0 sits at 730 - 60 = 670 and index 11 at 730 - 720 = 10.
                var modpackRect = new ModpackRect(modpack, new(10, ModpacksList.contentSize - (ModpackRect.SIZE.y + 10) * (i + 1)));
                ModpackRects[i] = modpackRect;
            }

            Tab.AddItems(ModpackRects);
            ModpacksList.AddItems(ModpackRects);

            foreach (ModpackRect modpackRect in ModpackRects)
            {
                Tab.AddItems(modpackRect.Children);
                ModpacksList.AddItems(modpackRect.Children);
            }
        }


        /// <summary>
        /// Switches the config menu to mod 0, tab 2, marks the page open, then calls
        /// ModpacksManager.ImportModPresets.
        /// </summary>
        public static void Open()
        {
            ConfigContainer._ChangeActiveMod(0);
            ConfigContainer._ChangeActiveTab(2);
            IsOpen = true;
            ModpacksManager.ImportModPresets();
        }

        /// <summary>
        /// Clears the open flag and returns the config menu to mod 0, tab 0.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            ConfigContainer._ChangeActiveMod(0);
            ConfigContainer._ChangeActiveTab(0);
        }
    }
}
