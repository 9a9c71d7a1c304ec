/*
 * Runtime script DLL settings rooted at "LodeRunner/RuntimeScripts" that add every domain
 * reference when constructed.
 */
using Melvezo;
using UnityEngine;

public class LodeRunnerDllSetting : RuntimeScriptDllSetting
{
    public LodeRunnerDllSetting() : base("LodeRunner/RuntimeScripts")
    {
        PrepareReferences();
    }

    void PrepareReferences()
    {
        AddAllDomainReferences();
    }
}
