// Stand-in for the game's assembly: RainWorld, ModManager, SoundID, RWCustom, the Futile types and
// the mod menu (Menu, Menu.Remix and its MixedUI elements), holding just what the mod calls and
// what the example host needs to run the menu. Nothing is drawn: elements keep their state and
// the example host prints it. Methods the mod hooks are [NoInlining] so their patches hold.
using Menu;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Menu.Remix.MixedUI.ValueTypes;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RainWorld
{
    public class Options
    {
        public Vector2 ScreenSize;
    }

    public Options options = new();
    public Dictionary<string, FShader> Shaders = new();

    /// <summary>The game's own mod setup; the stand-in has none of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnModsInit()
    {
    }

    /// <summary>The game's own frame; the stand-in has none of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public static class ModManager
{
    public static List<Mod> InstalledMods = new();

    public class Mod
    {
        public string id;
        public string name;
        public string path;
        public ulong workshopId;
        public string[] requirements = new string[0];
        public bool enabled;
        public bool DLCMissing;
    }
}

public enum SoundID
{
    None,
    MENU_Switch_Page_In
}

namespace RWCustom
{
    public static class Custom
    {
        public static RainWorld rainWorld;
    }
}

/// <summary>Finds a mod's file in the installed mods' folders, then in the game folder.</summary>
public static class AssetManager
{
    public static string ResolveFilePath(string path) =>
        ModManager.InstalledMods.Select(x => x.path).Append(Application.streamingAssetsPath)
            .Where(x => x != null)
            .Select(x => Path.Combine(x, path))
            .FirstOrDefault(File.Exists);
}

public static class Futile
{
    public static FAtlasManager atlasManager = new();
}

public class FAtlasManager
{
    // The game's own elements that the mod and the stand-in menu name.
    private readonly HashSet<string> Elements = new() { "listDivider", "StatsTitle", "StatsShadow", "Icon_Mod", "Icon_Configurable", "Icon_Hidden" };

    /// <summary>Reads &lt;atlasPath&gt;.txt (TexturePacker JSON) and registers its frames' names.</summary>
    public void LoadAtlas(string atlasPath)
    {
        string path = AssetManager.ResolveFilePath(atlasPath + ".txt") ?? throw new FileNotFoundException("Atlas not found: " + atlasPath);
        foreach (JProperty frame in ((JObject)JObject.Parse(File.ReadAllText(path))["frames"]).Properties())
            Elements.Add(frame.Name);
    }

    public void AddElement(string name) => Elements.Add(name);

    public FAtlasElement GetElementWithName(string elementName) =>
        Elements.Contains(elementName) ? new FAtlasElement { name = elementName } : throw new KeyNotFoundException($"Couldn't find element named '{elementName}'");
}

public class FAtlasElement
{
    public string name;
}

public class FShader
{
}

public class FNode
{
    public float x;
    public float y;
    public float rotation;
}

public class FContainer : FNode
{
    public List<FNode> children = new();

    public void AddChild(FNode node) => children.Add(node);
}

public class FSprite : FNode
{
    public FAtlasElement element;
    public FShader shader;

    public FSprite(string elementName)
    {
        element = Futile.atlasManager.GetElementWithName(elementName);
    }
}

public class FLabel : FNode
{
    public string text;
    public Color color;
    public float anchorX;
    public float anchorY;
}

public enum FLabelAlignment
{
    Center,
    Left,
    Right
}

public class OptionInterface
{
    public OpTab[] Tabs;
    public ConfigHolder config;
    public ModManager.Mod mod;

    public OptionInterface()
    {
        config = new ConfigHolder();
    }

    public virtual void Initialize()
    {
    }
}

public class ConfigHolder
{
    public List<ConfigurableBase> configurables = new();

    /// <summary>
    /// The info argument is dropped, so here a configurable keeps no description or accepted range.
    /// Remix's Bind keeps them on the configurable.
    /// </summary>
    public Configurable<T> Bind<T>(string key, T defaultValue, object info = null)
    {
        var configurable = new Configurable<T> { key = key, Value = defaultValue };
        configurables.Add(configurable);
        return configurable;
    }
}

public abstract class ConfigurableBase
{
    public string key;

    public abstract string BoxedValue { get; set; }
}

public class Configurable<T> : ConfigurableBase
{
    public T Value;

    public override string BoxedValue
    {
        get => Convert.ToString(Value);
        set => Value = (T)Convert.ChangeType(value, typeof(T));
    }
}

namespace Menu
{
    public static class MenuColorEffect
    {
        public static readonly Color rgbMediumGrey = new(0.6f, 0.6f, 0.6f);

        public static Color MidToDark(this Color color) => Color.Lerp(color, new Color(0f, 0f, 0f), 0.3f);

        public static Color MidToVeryDark(this Color color) => Color.Lerp(color, new Color(0f, 0f, 0f), 0.6f);

        public static Color Greyscale(Color color)
        {
            float grey = (color.r + color.g + color.b) / 3f;
            return new Color(grey, grey, grey, color.a);
        }
    }

    public class MenuObject
    {
        public ModdingMenu menu;
        public MenuObject owner;
        public List<MenuObject> subObjects = new();

        public MenuObject(ModdingMenu menu, MenuObject owner)
        {
            this.menu = menu;
            this.owner = owner;
        }

        public Page page => owner as Page ?? owner?.page;

        /// <summary>A signal goes up to the owner, and so on to the menu.</summary>
        public virtual void Singal(MenuObject sender, string message) => owner?.Singal(sender, message);

        public virtual void Update()
        {
        }

        public virtual void RemoveSprites()
        {
        }
    }

    public class Page : MenuObject
    {
        public List<MenuObject> selectables = new();

        public Page(ModdingMenu menu) : base(menu, menu)
        {
        }
    }

    public class MenuLabel
    {
        public string text;
    }

    public class ButtonBehavior
    {
        public bool greyedOut;
    }

    public class SimpleButton : MenuObject
    {
        public MenuLabel menuLabel;
        public string signalText;
        public Vector2 pos;
        public ButtonBehavior buttonBehav = new();

        public SimpleButton(ModdingMenu menu, MenuObject owner, string displayText, string singalText, Vector2 pos, Vector2 size) : base(menu, owner)
        {
            menuLabel = new MenuLabel { text = displayText };
            signalText = singalText;
            this.pos = pos;
        }
    }

    public class DialogBoxNotify : MenuObject
    {
        public SimpleButton continueButton;
        public MenuLabel descriptionLabel;
        public Vector2 size;

        public DialogBoxNotify(ModdingMenu menu, MenuObject owner, string text, string signalText, Vector2 pos, Vector2 size, bool forceWrapping = false) : base(menu, owner)
        {
            this.size = size;
            descriptionLabel = new MenuLabel { text = text };
            continueButton = new SimpleButton(menu, this, "OK", signalText, new Vector2(pos.x + size.x / 2f - 55f, pos.y + 20f), new Vector2(110f, 30f));
            subObjects.Add(continueButton);
        }
    }

    /// <summary>The mod menu: one page, the Remix config container and one slot for a dialog.</summary>
    public class ModdingMenu : MenuObject
    {
        public static ModdingMenu instance;
        public List<Page> pages = new();
        public DialogBoxNotify modCalledDialog;
        public Action[] modCalledDialogActions;

        public ModdingMenu() : base(null, null)
        {
            instance = this;
            menu = this;
            pages.Add(new Page(this));
            new ConfigContainer();
        }

        public void ShowAlert(string text) => Console.WriteLine("Alert: " + text);

        public void _CloseModCalledDialog()
        {
            if (modCalledDialog == null) return;
            modCalledDialog.RemoveSprites();
            pages[0].subObjects.Remove(modCalledDialog);
            modCalledDialog = null;
        }

        /// <summary>A dialog's button "MOD_DIALOG_n" closes the dialog and runs its action n.</summary>
        public override void Singal(MenuObject sender, string message)
        {
            if (message == null || !message.StartsWith("MOD_DIALOG_")) return;
            Action[] actions = modCalledDialogActions;
            int index = int.Parse(message.Substring("MOD_DIALOG_".Length));
            _CloseModCalledDialog();
            if (actions != null && index < actions.Length)
                actions[index]?.Invoke();
        }
    }
}

namespace Menu.Remix
{
    /// <summary>
    /// The text is kept only in memory, whereas Remix's UniClipboard reads and writes the system
    /// clipboard.
    /// </summary>
    public static class UniClipboard
    {
        private static string Text = "";

        public static string GetText() => Text;

        public static void SetText(string text) => Text = text ?? "";
    }

    public static class MachineConnector
    {
        internal static readonly List<OptionInterface> Registered = new();

        public static void SetRegisteredOI(string modID, OptionInterface oi)
        {
            oi.mod = ModManager.InstalledMods.Find(x => x.id == modID) ?? new ModManager.Mod { id = modID, name = modID };
            Registered.RemoveAll(x => x.mod.id == modID);
            Registered.Add(oi);
        }
    }

    /// <summary>The dialogs that Remix offers mods; they take the menu's one dialog slot.</summary>
    public static class ConfigConnector
    {
        public static void CreateDialogBoxNotify(string text) => Open(text, null);

        public static void CreateDialogBoxYesNo(string text, Action yes)
        {
            DialogBoxNotify dialog = Open(text, yes);
            dialog.continueButton.menuLabel.text = "YES";
            dialog.subObjects.Add(new SimpleButton(dialog.menu, dialog, "NO", "MOD_DIALOG_1", dialog.continueButton.pos + new Vector2(120f, 0f), new Vector2(110f, 30f)));
        }

        public static void CloseDialogBox() => ModdingMenu.instance._CloseModCalledDialog();

        private static DialogBoxNotify Open(string text, Action action)
        {
            ModdingMenu menu = ModdingMenu.instance;
            menu._CloseModCalledDialog();
            var dialog = new DialogBoxNotify(menu, menu.pages[0], text, "MOD_DIALOG_0", new Vector2(483f, 284f), new Vector2(400f, 200f));
            menu.modCalledDialog = dialog;
            menu.modCalledDialogActions = new Action[] { action, null };
            menu.pages[0].subObjects.Add(dialog);
            return dialog;
        }
    }

    /// <summary>
    /// The config screen: interface 0 is the stats interface, then each registered one, whose
    /// configurables are read from &lt;game folder&gt;/ModConfigs/&lt;mod id&gt;.json.
    /// </summary>
    public class ConfigContainer
    {
        public enum Mode
        {
            ModSelect,
            Keybind
        }

        public static ConfigContainer instance;
        public static ConfigMenuTab menuTab;

        public Mode _Mode;
        public List<OptionInterface> interfaces = new();
        public int activeMod;
        public int activeTab;

        public ConfigContainer()
        {
            instance = this;
            var stats = new InternalOI_Stats();
            stats.LoadIllustrations();
            stats.Initialize();
            interfaces.Add(stats);

            foreach (OptionInterface itf in MachineConnector.Registered)
            {
                itf.Initialize();
                string path = Path.Combine(Application.streamingAssetsPath, "ModConfigs", itf.mod.id + ".json");
                JObject values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                foreach (ConfigurableBase configurable in itf.config.configurables)
                {
                    if (values[configurable.key] is JToken value)
                        configurable.BoxedValue = value.ToString();
                }
                interfaces.Add(itf);
            }
            menuTab = new ConfigMenuTab();
        }

        public OpTab ShownTab => interfaces[activeMod].Tabs?.ElementAtOrDefault(activeTab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void _ChangeActiveMod(int newIndex)
        {
            instance.activeMod = newIndex;
            instance.activeTab = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void _ChangeActiveTab(int newIndex)
        {
            instance.activeTab = newIndex;
        }
    }

    /// <summary>The statistics interface that Remix shows first, with two tabs and two illustrations.</summary>
    public class InternalOI_Stats : OptionInterface
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize()
        {
            Tabs = new OpTab[2];
            Tabs[0] = new OpTab(this, "Statistics");
            Tabs[0].AddItems(new OpLabel(new Vector2(300f, 500f), new Vector2(200f, 30f), $"{ModManager.InstalledMods.Count} mods installed"));
            Tabs[1] = new OpTab(this, "Enabled");
            Tabs[1].AddItems(new OpLabel(new Vector2(300f, 500f), new Vector2(200f, 30f), $"{ModManager.InstalledMods.Count(x => x.enabled)} mods enabled"));
        }

        /// <summary>Registers each illustration found as illustrations/&lt;name&gt;.png.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadIllustrations()
        {
            string[] names = new string[2];
            names[0] = "StatsTitle";
            names[1] = "StatsShadow";
            foreach (string name in names)
            {
                if (AssetManager.ResolveFilePath(Path.Combine("illustrations", name + ".png")) != null)
                    Futile.atlasManager.AddElement(name);
            }
        }
    }

    /// <summary>The menu's own tab: the mod list and the buttons below it.</summary>
    public class ConfigMenuTab : OpTab
    {
        private static MenuModList.ModButton[] ModButtons => ConfigContainer.menuTab.modList.modButtons;

        public static ConfigContainer.Mode ConfigMode => ConfigContainer.instance._Mode;

        public MenuModList modList;
        public ButtonManager buttonManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigMenuTab() : base(null, "Mods")
        {
            modList = new MenuModList();
            buttonManager = new ButtonManager(this);
        }

        public class ButtonManager
        {
            public OpSimpleButton modPercentageButton;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ButtonManager(ConfigMenuTab tab)
            {
                var saveButton = new OpSimpleButton(new Vector2(550f, 10f), new Vector2(110f, 30f), "SAVE");
                var revertButton = new OpSimpleButton(new Vector2(670f, 10f), new Vector2(110f, 30f), "REVERT");
                var exitButton = new OpSimpleButton(new Vector2(790f, 10f), new Vector2(110f, 30f), "EXIT");
                saveButton.OnClick += SignalSave;
                revertButton.OnClick += SignalRevert;
                exitButton.OnClick += SignalBack;
                modPercentageButton = new OpSimpleButton(new Vector2(785f, 50f), new Vector2(345f, 30f));
                tab.AddItems(saveButton, revertButton, exitButton, modPercentageButton);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Update()
            {
                modPercentageButton._label.text = $"{ModButtons.Count(x => x.selectEnabled)}/{ModButtons.Length} MODS";
            }

            /// <summary>Applies the selection: it becomes the enabled mods, kept in enabledMods.txt.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SignalSave(UIfocusable trigger)
            {
                foreach (MenuModList.ModButton button in ModButtons)
                    button.itf.mod.enabled = button.selectEnabled;
                File.WriteAllLines(Path.Combine(Application.streamingAssetsPath, "enabledMods.txt"),
                    ModManager.InstalledMods.Where(x => x.enabled).Select(x => x.id));
            }

            /// <summary>Puts the selection back to the enabled mods.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SignalRevert(UIfocusable trigger)
            {
                foreach (MenuModList.ModButton button in ModButtons)
                    button.selectEnabled = button.itf.mod.enabled;
                ConfigContainer.menuTab.modList.RefreshAllButtons();
            }

            /// <summary>Leaves the menu.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SignalBack(UIfocusable trigger)
            {
                ModdingMenu.instance = null;
            }
        }
    }

    /// <summary>The list of installed mods: the base game first, then a button per mod.</summary>
    public class MenuModList
    {
        public ModButton[] modButtons;
        public List<ModButton> sortedModButtons = new();

        public MenuModList()
        {
            List<ModManager.Mod> mods = ModManager.InstalledMods;
            modButtons = new ModButton[mods.Count + 1];
            modButtons[0] = new ModButton(ModButton.RainWorldDummy, this, 0) { selectEnabled = true };
            for (int i = 0; i < mods.Count; i++)
            {
                OptionInterface itf = MachineConnector.Registered.Find(x => x.mod.id == mods[i].id) ?? new OptionInterface { mod = mods[i] };
                modButtons[i + 1] = new ModButton(itf, this, i + 1) { selectEnabled = mods[i].enabled };
            }
            foreach (ModButton button in modButtons)
            {
                button.requirementIndexes = button.itf.mod.requirements.Select(id => Array.FindIndex(modButtons, x => x.ModID == id)).ToArray();
                button.invalid = button.requirementIndexes.Contains(-1);
            }
            foreach (ModButton button in modButtons)
                button.dependentIndexes = modButtons.Where(x => x.requirementIndexes.Contains(button.index)).Select(x => x.index).ToArray();
            RefreshAllButtons();
        }

        /// <summary>Orders the list, selected mods first, and lays it out again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshAllButtons()
        {
            sortedModButtons.Clear();
            sortedModButtons.AddRange(modButtons.OrderBy(x => !x.selectEnabled));
            ModButton._ButtonAboveSeparator = sortedModButtons.LastOrDefault(x => x.selectEnabled);
            ModButton._ButtonBelowSeparator = sortedModButtons.FirstOrDefault(x => !x.selectEnabled);
            RefreshVisibleButtons();
        }

        public void RefreshVisibleButtons()
        {
            for (int i = 0; i < sortedModButtons.Count; i++)
                sortedModButtons[i].pos = new Vector2(20f, 700f - 30f * i);
        }

        public class ModButton : UIfocusable
        {
            public enum IconContext
            {
                none,
                configurable,
                hidden
            }

            public static readonly Color cRequire = new(0.4f, 0.8f, 1f);
            public static readonly Color cDark = new(0.2f, 0.2f, 0.2f);
            public static readonly Color cGrey = MenuColorEffect.rgbMediumGrey;
            public static readonly Color cSelected = Color.white;
            public static OptionInterface RainWorldDummy = new() { mod = new ModManager.Mod { id = "RainWorld_BaseGame", name = "Rain World" } };
            public static ModButton _ButtonAboveSeparator;
            public static ModButton _ButtonBelowSeparator;

            public OptionInterface itf;
            public MenuModList _list;
            public int index;
            public int[] requirementIndexes = new int[0];
            public int[] dependentIndexes = new int[0];
            public bool invalid;
            public bool selectEnabled;
            public Color colorEdge;
            public FSprite _icon = new("Icon_Mod");
            public IconContext _curIcon;

            public ModButton(OptionInterface itf, MenuModList list, int index) : base(Vector2.zero, new Vector2(250f, 30f))
            {
                this.itf = itf;
                _list = list;
                this.index = index;
            }

            public string ModID => itf.mod.id;

            /// <summary>The edge follows the state: dark when invalid, white when selected, else grey.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void UpdateColor()
            {
                colorEdge = invalid ? cDark : selectEnabled ? cSelected : cGrey;
                _UpdateIcon(itf != RainWorldDummy && itf.config.configurables.Count > 0 ? IconContext.configurable : IconContext.none);
            }

            /// <summary>Draws the icon of a new context: configurable and hidden mods have their own.</summary>
            public void _UpdateIcon(IconContext context)
            {
                if (context == _curIcon) return;
                _curIcon = context;
                if (context == IconContext.configurable)
                    _icon.element = Futile.atlasManager.GetElementWithName("Icon_Configurable");
                else if (context == IconContext.hidden)
                    _icon.element = Futile.atlasManager.GetElementWithName("Icon_Hidden");
            }

            /// <summary>Nothing is drawn, so there is no thumbnail to refresh.</summary>
            public void _UpdateThumbnail()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Signal(UIfocusable trigger)
            {
                selectEnabled = !selectEnabled;
                _list.RefreshAllButtons();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string DisplayDescription() => itf.mod.name;
        }
    }
}

namespace Menu.Remix.MixedUI
{
    public delegate void OnSignalHandler(UIfocusable trigger);
    public delegate void OnValueChangeHandler(UIconfig config, string value, string oldValue);

    public class OpTab
    {
        public List<UIelement> items = new();

        public event Action OnPreUpdate;

        /// <summary>
        /// The owner and name are dropped, so a tab has no title here. In Remix the name titles the
        /// tab in the menu.
        /// </summary>
        public OpTab(OptionInterface owner, string name = "")
        {
        }

        public void AddItems(params UIelement[] elements) => items.AddRange(elements);

        public void RemoveItems(params UIelement[] elements)
        {
            foreach (UIelement element in elements)
                items.Remove(element);
        }

        /// <summary>One frame of the shown tab: OnPreUpdate, then each shown element's Update and GrafUpdate.</summary>
        public void Update()
        {
            OnPreUpdate?.Invoke();
            foreach (UIelement element in items.Where(x => !x.IsHidden).ToList())
            {
                element.Update();
                element.GrafUpdate(0f);
            }
        }
    }

    public static class LabelTest
    {
        // Widths of the stand-in's font: 6 pixels a character.
        public static float GetWidth(string text, bool bigText = false) => (text ?? "").Length * (bigText ? 10f : 6f);

        public static string WrapText(string text, bool bigText, float width)
        {
            int perLine = Math.Max(1, (int)(width / (bigText ? 10f : 6f)));
            return string.Join("\n", (text ?? "").Split('\n').SelectMany(line =>
                Enumerable.Range(0, Math.Max(1, (line.Length + perLine - 1) / perLine)).Select(i => line.Substring(i * perLine, Math.Min(perLine, line.Length - i * perLine)))));
        }
    }

    /// <summary>A rect drawn in its container, which keeps it.</summary>
    public class DyeableRect : FNode
    {
        public Vector2 addSize;
        public Color colorEdge;

        /// <summary>
        /// Position, size and fill are ignored and only the container link is kept. Remix's
        /// DyeableRect draws itself using them.
        /// </summary>
        public DyeableRect(FContainer container, Vector2 pos, Vector2 size, bool filled = true)
        {
            container.AddChild(this);
        }

        public void Update()
        {
        }

        public void GrafUpdate(float timeStacker)
        {
        }
    }

    public class BumpBehaviour
    {
        private readonly UIelement Owner;

        public BumpBehaviour(UIelement owner)
        {
            Owner = owner;
        }

        /// <summary>An element lights up while the mouse is over it.</summary>
        public Color GetColor(Color color) => Owner.MouseOver ? Color.white : color;
    }

    public class UIelement
    {
        public Vector2 pos;
        public Vector2 size;
        public string description = "";
        public FContainer myContainer = new();
        public OpScrollBox scrollBox;

        public UIelement(Vector2 pos, Vector2 size)
        {
            this.pos = pos;
            this.size = size;
        }

        public bool IsHidden { get; private set; }

        public void Hide() => IsHidden = true;

        public void Show() => IsHidden = false;

        /// <summary>The element's place on screen; inside a scroll box it moves with the scrolling.</summary>
        public Vector2 ScreenPos => scrollBox == null ? pos : scrollBox.pos + pos + new Vector2(0f, scrollBox.scrollOffset);

        /// <summary>The mouse, relative to the element's place on screen.</summary>
        public Vector2 MousePos => Input.mousePosition - ScreenPos;

        public virtual bool MouseOver => MousePos.x >= 0f && MousePos.y >= 0f && MousePos.x < size.x && MousePos.y < size.y;

        public virtual void Update()
        {
        }

        public virtual void GrafUpdate(float timeStacker)
        {
        }

        /// <summary>
        /// bigText is ignored and every label starts in medium grey. Remix's FLabelCreate picks the
        /// large or small font from bigText.
        /// </summary>
        public static FLabel FLabelCreate(string text, bool bigText = false) => new() { text = text, color = MenuColorEffect.rgbMediumGrey };
    }

    public class UIfocusable : UIelement
    {
        public bool greyedOut;

        public UIfocusable(Vector2 pos, Vector2 size) : base(pos, size)
        {
        }
    }

    public class UIconfig : UIfocusable
    {
        private string _value = "";

        public event OnValueChangeHandler OnValueUpdate;
        public event OnValueChangeHandler OnValueChanged;

        public UIconfig(ConfigurableBase config, Vector2 pos, Vector2 size) : base(pos, size)
        {
        }

        /// <summary>A change raises OnValueUpdate, then OnValueChanged.</summary>
        public string value
        {
            get => _value;
            set
            {
                string oldValue = _value;
                if (oldValue == value) return;
                _value = value;
                OnValueUpdate?.Invoke(this, value, oldValue);
                OnValueChanged?.Invoke(this, value, oldValue);
            }
        }
    }

    public class OpTextBox : UIconfig
    {
        public enum Accept
        {
            StringASCII
        }

        public bool allowSpace;
        public Accept accept;

        public OpTextBox(ConfigurableBase config, Vector2 pos, float sizeX) : base(config, pos, new Vector2(sizeX, 24f))
        {
        }
    }

    public class OpCheckBox : UIconfig, IValueBool
    {
        public OpCheckBox(Configurable<bool> config, Vector2 pos) : base(config, pos, new Vector2(24f, 24f))
        {
            value = "false";
        }

        public void SetValueBool(bool value) => this.value = value ? "true" : "false";
    }

    public class OpSimpleButton : UIfocusable
    {
        public Color colorEdge = MenuColorEffect.rgbMediumGrey;
        public SoundID soundClick = SoundID.None;
        public DyeableRect _rect;
        public DyeableRect _rectH;
        public FLabel _label;

        public event OnSignalHandler OnClick;

        public OpSimpleButton(Vector2 pos, Vector2 size, string displayText = "") : base(pos, size)
        {
            _rect = new DyeableRect(myContainer, Vector2.zero, size);
            _rectH = new DyeableRect(myContainer, Vector2.zero, size, false);
            _label = FLabelCreate(displayText);
        }

        /// <summary>A click on a shown button that isn't greyed out raises OnClick.</summary>
        public void Click()
        {
            if (!greyedOut && !IsHidden)
                OnClick?.Invoke(this);
        }

        public override void GrafUpdate(float timeStacker)
        {
            Color color = greyedOut ? colorEdge.MidToVeryDark() : colorEdge;
            _rect.colorEdge = color;
            _rectH.colorEdge = color;
            _label.color = color;
        }
    }

    public class OpSimpleImageButton : OpSimpleButton
    {
        public FSprite _sprite;

        public OpSimpleImageButton(Vector2 pos, Vector2 size, string fAtlasElement) : base(pos, size)
        {
            _sprite = new FSprite(fAtlasElement);
        }
    }

    public class OpRect : UIelement
    {
        public DyeableRect rect;
        public Color colorEdge = MenuColorEffect.rgbMediumGrey;
        public bool doesBump;
        public BumpBehaviour bumpBehav;

        /// <summary>
        /// alpha is ignored here, whereas Remix uses it for the rect's fill.
        /// </summary>
        public OpRect(Vector2 pos, Vector2 size, float alpha = 0.3f) : base(pos, size)
        {
            rect = new DyeableRect(myContainer, Vector2.zero, size);
            bumpBehav = new BumpBehaviour(this);
        }

        public override void GrafUpdate(float timeStacker)
        {
            rect.colorEdge = doesBump ? bumpBehav.GetColor(colorEdge) : colorEdge;
        }
    }

    public class OpLabel : UIelement
    {
        public enum LabelVAlignment
        {
            Center,
            Top,
            Bottom
        }

        public string text;
        public Color color = MenuColorEffect.rgbMediumGrey;
        public LabelVAlignment verticalAlignment;

        /// <summary>
        /// Alignment and bigText are ignored; Remix lays out the label's text with them.
        /// </summary>
        public OpLabel(Vector2 pos, Vector2 size, string text = "", FLabelAlignment alignment = FLabelAlignment.Center, bool bigText = false) : base(pos, size)
        {
            this.text = text;
        }
    }

    public class OpImage : UIelement
    {
        public FSprite sprite;
        public Vector2 anchor;
        public Vector2 scale;
        public Color color = Color.white;

        public OpImage(Vector2 pos, string fAtlasElement) : base(pos, Vector2.zero)
        {
            sprite = new FSprite(fAtlasElement);
        }
    }

    public class OpScrollBox : UIelement
    {
        public float contentSize;
        public float scrollOffset;

        /// <summary>
        /// The horizontal, hasBack and hasSlideBar arguments are ignored here, whereas Remix builds
        /// the scroll box's direction, background and slide bar from them.
        /// </summary>
        public OpScrollBox(Vector2 pos, Vector2 size, float contentSize, bool horizontal = false, bool hasBack = true, bool hasSlideBar = true) : base(pos, size)
        {
            this.contentSize = contentSize;
        }

        public void AddItems(params UIelement[] items)
        {
            foreach (UIelement item in items)
                item.scrollBox = this;
        }

        public static void RemoveItemsFromScrollBox(params UIelement[] items)
        {
            foreach (UIelement item in items)
                item.scrollBox = null;
        }

        public void ScrollToTop(bool immediate = true) => scrollOffset = size.y - contentSize;

        /// <summary>Scrolls the child's box so the child shows at its top, within the content.</summary>
        public static void ScrollToChild(UIelement child, bool immediate = true)
        {
            OpScrollBox box = child.scrollBox;
            if (box == null) return;
            box.scrollOffset = Math.Min(0f, Math.Max(box.size.y - box.contentSize, box.size.y - child.pos.y - child.size.y - 10f));
        }
    }
}

namespace Menu.Remix.MixedUI.ValueTypes
{
    public interface IValueBool
    {
        void SetValueBool(bool value);
    }
}
