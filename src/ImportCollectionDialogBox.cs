/*
 * A notify dialog that keeps showing the clipboard text until IMPORT is pressed. On a press it
 * parses a collection id from the clipboard and starts a Steam request, then waits for the reply.
 * Update advances the alert countdown and the wait timer by a fixed step per call. The dialog is
 * closed on success by the collection-data handler in ModpacksManager.Initialize, and here only on
 * timeout.
 */
using Menu;
using Menu.Remix.MixedUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Authentication.ExtendedProtection;
using UnityEngine;

namespace Modpacks
{
    class ImportCollectionDialogBox : DialogBoxNotify
    {
        private SimpleButton ImportButton;

        private bool ImportClicked;
        private float SteamAPITimeOut;
        private float AlertTimeOut;

        /// <summary>
        /// The inherited continue button is relabeled CANCEL and moved left of center, while IMPORT
        /// sits just right of center.
        /// </summary>
        public ImportCollectionDialogBox(string text, Vector2 pos, Vector2 size, bool forceWrapping = false) : base(ModdingMenu.instance, ModdingMenu.instance.pages[0], text, "MOD_DIALOG_0", pos, size, forceWrapping)
        {
            continueButton.menuLabel.text = "CANCEL";
            continueButton.pos = new Vector2(pos.x + size.x / 2 - 120f, pos.y + 20f);

            ImportButton = new SimpleButton(menu, this, "IMPORT", "", new Vector2(size.x / 2 + 10, 20), new Vector2(110, 30));
            owner.subObjects.Add(ImportButton);
            page.selectables.Add(ImportButton);

            // Update copies the continue button's greyed state onto this button every call, so
            // this initial value lasts only until the first update.
            ImportButton.buttonBehav.greyedOut = true;
        }

        public override void Singal(MenuObject sender, string message)
        {
            if (sender == ImportButton)
            {
                // A valid id starts the request and switches the dialog into waiting mode;
                // otherwise the error stays visible while AlertTimeOut runs down.
                if (SteamAPIIntegration.TryGetIdFromClipboard(out uint CollectionId))
                {
                    SteamAPIIntegration.GetModWorkshopIdsInCollection(CollectionId);
                    descriptionLabel.text = "Waiting for Steam API...";
                    ImportClicked = true;
                }
                else
                {
                    descriptionLabel.text = "Clipboard did not contain a valid link!";
                    // At 0.025 per update, 2 lasts 80 updates before the clipboard text replaces
                    // the message.
                    AlertTimeOut = 2f;
                }
            }
            base.Singal(sender, message);
        }

        private void UpdateText(string text)
        {
            descriptionLabel.text = "Copy the link to the collection then press IMPORT.\n\n" +
                "Clipboard:\n" + LabelTest.WrapText(text, false, size.x - 40);
        }

        public override void RemoveSprites()
        {
            base.RemoveSprites();
            ImportButton.RemoveSprites();
            owner.subObjects.Remove(ImportButton);
            // Every occurrence is removed, in case the button was added to the selectables more
            // than once.
            while (page.selectables.Contains(ImportButton))
            {
                page.selectables.Remove(ImportButton);
            }
        }

        public override void Update()
        {
            base.Update();

            // The countdown runs on every update; once it reaches zero it is clamped there and the
            // clipboard text is redrawn on each update.
            AlertTimeOut -= 0.025f;
            if (ImportClicked)
            {
                // While waiting, cancel is greyed out and, through the copy at the end of Update,
                // so is IMPORT; the clipboard text no longer refreshes.
                continueButton.buttonBehav.greyedOut = true;
                SteamAPITimeOut += 0.025f;
            }
            else if (AlertTimeOut <= 0f)
            {
                AlertTimeOut = 0f;
                UpdateText(Menu.Remix.UniClipboard.GetText());
            }

            // The wait grows by 0.025 per update, so the failure text shows after 400 updates and
            // the dialog closes after 480.
            if (SteamAPITimeOut > 10f)
            {
                descriptionLabel.text = "Something went wrong :(";
            }

            if (SteamAPITimeOut > 12f)
            {
                ModdingMenu.instance._CloseModCalledDialog();
            }

            ImportButton.buttonBehav.greyedOut = continueButton.buttonBehav.greyedOut;
        }
    }
}
