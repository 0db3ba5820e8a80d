using System;

namespace C4;

internal class ManagedCentrum
{
    public ManagedLibrary GetLibrary(string id)
    {
        throw new NotImplementedException();
    }
}

internal class ManagedLibrary
{
    public string GetLibraryName()
    {
        throw new NotImplementedException();
    }
}
