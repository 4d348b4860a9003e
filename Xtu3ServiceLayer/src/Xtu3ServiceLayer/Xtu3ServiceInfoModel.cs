/*
 * Declares an empty class with no members.
 */
namespace Xtu3ServiceLayer
{
    public class Xtu3ServiceInfoModel
    {
    }
}
