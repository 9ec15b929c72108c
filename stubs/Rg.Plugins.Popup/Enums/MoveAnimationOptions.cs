// Stand-in for Rg.Plugins.Popup's MoveAnimationOptions: where a popup animation starts or ends.
namespace Rg.Plugins.Popup.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}
