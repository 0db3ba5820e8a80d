/*
 * Declares an empty public FromNewToOld class with a parameterless constructor.
 */
namespace Translators;

public class FromNewToOld
{
    public FromNewToOld()
    {
    }
}
