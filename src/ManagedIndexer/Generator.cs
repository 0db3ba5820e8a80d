/*
 * Declares an empty public Generator class with a parameterless constructor.
 */
namespace ManagedIndexer;

public class Generator
{
    public Generator()
    {
    }
}
