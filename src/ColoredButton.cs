/*
 * A simple button whose edge and label share one fixed color, darkened while greyed out and
 * reapplied on every graphics update.
 */
using Menu;
using Menu.Remix.MixedUI;
using UnityEngine;

namespace Modpacks
{
    class ColoredButton : OpSimpleButton
    {
        public ColoredButton(Vector2 pos, Vector2 size, Color color, string displayText = "") : base(pos, size, displayText)
        {
            colorEdge = color;
        }

        public override void GrafUpdate(float timeStacker)
        {
            // This runs first so the colors written below override whatever the base update set.
            base.GrafUpdate(timeStacker);
            Color newEdge = colorEdge;
            if (greyedOut)
            {
                newEdge = colorEdge.MidToVeryDark();
            }
            _rectH.colorEdge = newEdge;
            _rect.colorEdge = newEdge;
            _label.color = newEdge;
        }
    }
}
