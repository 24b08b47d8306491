/*
 * Two window materials where Glass is zero, so an unset value is Glass.
 */
namespace Qualarix.Design.Theming;

public enum WindowMaterial
{
    Glass,
    Porcelain
}
