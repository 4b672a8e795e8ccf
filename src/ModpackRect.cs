/*
 * Draws one modpack as a card showing its name, its mod count, a selection checkbox tied to
 * Modpack.Selected and a wrench button that toggles edit mode. The checkbox and wrench are
 * separate elements placed at absolute positions from pos. They are not added to a container here
 * but exposed through Children. The highlight rect follows the bump animation and grows while this
 * pack is being edited.
 */
using Menu;
using Menu.Remix.MixedUI;
using Menu.Remix.MixedUI.ValueTypes;
using RWCustom;
using UnityEngine;

namespace Modpacks
{
    class ModpackRect : OpRect
    {
        public static readonly Vector2 SIZE = new(160, 80);

        public FLabel NameLabel;
        public FLabel InfoLabel;
        public DyeableRect HighlightRect;
        public UIelement[] Children;

        public Modpack Modpack;

        private OpCheckBox SelectedCheckBox;
        /// <summary>
        /// The value lives on the Modpack so it outlasts this rect, and the setter also pushes it
        /// into the checkbox.
        /// </summary>
        public bool Selected
        {
            get
            {
                return Modpack.Selected;
            }

            set
            {
                Modpack.Selected = value;
                SelectedCheckBox.SetValueBool(value);
            }
        }

        public ModpackRect(Modpack modpack, Vector2 pos) : base(pos, SIZE, 0.3f)
        {
            Modpack = modpack;

            NameLabel = FLabelCreate(modpack.Name, false);
            NameLabel.anchorX = 0f;
            NameLabel.anchorY = 1f;
            NameLabel.x = 10;
            NameLabel.y = SIZE.y - 10;
            myContainer.AddChild(NameLabel);

            InfoLabel = FLabelCreate("", false);
            InfoLabel.anchorX = 0f;
            InfoLabel.anchorY = 0f;
            InfoLabel.x = 40;
            InfoLabel.y = 10;
            myContainer.AddChild(InfoLabel);

            doesBump = true;

            HighlightRect = new DyeableRect(myContainer, Vector2.zero, SIZE, false);

            // Positioned in absolute coordinates at the bottom right: x = 160 - 24 - 10 = 126 from
            // pos.
            var editButton = new OpSimpleImageButton(pos + new Vector2(SIZE.x - 24 - 10, 10), new Vector2(24, 24), "Modpacks_Wrench")
            {
                description = "Edit modpack"
            };
            // Clicking the wrench on the pack already being edited ends editing; otherwise it
            // switches editing to this pack.
            editButton.OnClick += (trigger) =>
            {
                if (ModpacksManager.CurrentEditedModpack == Modpack)
                {
                    ModpacksManager.EndEditModpack();
                }
                else
                {
                    ModpacksManager.StartEditModpack(Modpack);
                }
            };
            // A dummy configurable lets the checkbox run without a real setting behind it.
            SelectedCheckBox = new OpCheckBox(ConfigDummies.GetDummy<bool>(), pos + new Vector2(10, 10));
            // Goes through the setter so the checkbox starts in the pack's stored state.
            Selected = Modpack.Selected;
            SelectedCheckBox.OnValueChanged += (_, value, _) =>
            {
                // The value arrives as a string; comparing before assigning avoids writing the
                // checkbox again from its own change event.
                bool newSelected = value == "true";
                if (newSelected != Selected)
                {
                    Selected = newSelected;
                }
            };

            Children = new UIelement[] { SelectedCheckBox, editButton };
        }

        public override void Update()
        {
            base.Update();
            HighlightRect.Update();
            // The edge color is reset to medium grey on every update, ahead of the graphics pass.
            colorEdge = MenuColorEffect.rgbMediumGrey;
        }

        public override void GrafUpdate(float timeStacker)
        {
            base.GrafUpdate(timeStacker);

            // Truncation is redone only when the Name setter has flagged a change, and the flag is
            // cleared once the label is updated.
            if (Modpack.NameChanged)
            {
                string labelText = Modpack.Name;
                // Usable width is 160 - 20 = 140; characters are dropped from the end until the
                // prefix plus "..." fits.
                if (LabelTest.GetWidth(Modpack.Name) > SIZE.x - 20)
                {
                    float widthOfDots = LabelTest.GetWidth("...");
                    int length = Modpack.Name.Length - 1;
                    while (LabelTest.GetWidth(Modpack.Name.Substring(0, length)) + widthOfDots > SIZE.x - 20)
                        length--;

                    labelText = Modpack.Name.Substring(0, length) + "...";
                }
                NameLabel.text = labelText;
                Modpack.NameChanged = false;
            }

            InfoLabel.text = $"{Modpack.ModIds.Count} mods";

            NameLabel.color = colorEdge;
            InfoLabel.color = colorEdge.MidToDark();

            // The highlight copies the bump growth and adds 8 in each axis while this pack is
            // being edited.
            HighlightRect.addSize = rect.addSize;
            if (ModpacksManager.CurrentEditedModpack == Modpack)
            {
                HighlightRect.addSize += new Vector2(8f, 8f);
            }
            HighlightRect.colorEdge = bumpBehav.GetColor(colorEdge);
            HighlightRect.GrafUpdate(timeStacker);
        }

        public override bool MouseOver
        {
            get
            {
                // The hover area reaches 5 units below and above the rect, but not past its left
                // or right edge.
                return MousePos.x > 0 && MousePos.y >= -5 && MousePos.x < size.x && MousePos.y < size.y + 5;
            }
        }
    }
}
