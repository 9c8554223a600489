// Stand-in for KSP's parts (global namespace, as in KSP): Part, its modules looked up by
// module name or by type, and the two stock modules the plug-in reads. Only the members the
// plug-in and its start use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AvailablePart
{
    public string name;
}

public class Part : MonoBehaviour
{
    public uint flightID;
    public AvailablePart partInfo;
    public Part parent;
    public float mass;
    public readonly PartModuleList Modules = new PartModuleList();

    /// <summary>Adds the module of that class name; a class this game doesn't know (another mod's)
    /// is added as a plain module under that name.</summary>
    public PartModule AddModule(string moduleName)
    {
        var type = Type.GetType(moduleName);
        if (type == null || !typeof(PartModule).IsAssignableFrom(type)) type = typeof(PartModule);
        var module = (PartModule)gameObject.AddComponent(type);
        module.moduleName = moduleName;
        module.part = this;
        Modules.Add(module);
        return module;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (var m in Modules)
            if (m is T found) return found;
        return null;
    }
}

public class PartModuleList : List<PartModule>
{
    public bool Contains(string moduleName)
    {
        foreach (var m in this)
            if (m.moduleName == moduleName) return true;
        return false;
    }
}

public class PartModule : MonoBehaviour
{
    public string moduleName;
    public Part part;
}

public class ModuleLiftingSurface : PartModule
{
    public Vector3 liftForce, dragForce;
}

public class ModuleCommand : PartModule { }
