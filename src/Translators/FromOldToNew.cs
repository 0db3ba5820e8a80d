/*
 * Declares an empty public FromOldToNew class with a parameterless constructor.
 */
namespace Translators;

public class FromOldToNew
{
    public FromOldToNew()
    {
    }
}
