/*
 * Shows one BIM element as a read-only table section of three label rows. The rows are built from
 * the constructor's element whenever the base page asks for its items.
 */
using System.Collections.Generic;
using Common.Controls.Form;
using Common.Utilities;
using Common.Views;
using FM.Service;

namespace FMApp.Common.Views
{
    /// <summary>What the model tells of one BIM element: its name, its place on the drawing and its colour.</summary>
    public class BIMElementPage : TablePage
    {
        readonly BIMElement element;

        public BIMElementPage(BIMElement element)
        {
            this.element = element;
            // The element must not be null, since its Name is read here at once.
            Title = element.Name;
        }

        protected override List<FormSection> GetListItems()
        {
            // Position keeps at most two decimals, e.g. 12.3456 shows as 12.35 and 4.0 as 4. The
            // colour masks off the top byte and prints the lower 24 bits as six hex digits, e.g.
            // 0xFF336699 gives #336699.
            return new List<FormSection>
            {
                new FormSection
                {
                    Title = L.T("BIM element"),
                    Children =
                    {
                        new LabelFormEntry { Label = L.T("Name"), Value = element.Name },
                        new LabelFormEntry { Label = L.T("Position"), Value = $"{element.MapX:0.##}, {element.MapY:0.##}" },
                        new LabelFormEntry { Label = L.T("Colour"), Value = $"#{element.RenderColor & 0xFFFFFF:X6}" }
                    }
                }
            };
        }
    }
}
