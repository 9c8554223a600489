using UnityEngine;

namespace BrireRa
{
    // BDArmory's missiles and wing stores, found by module name so BDArmory need not be installed.
    public static class BDArmoryCraft
    {
        private static readonly string[] Missiles = { "MissileLauncher", "BDModularGuidance" };
        private static readonly string[] Stores = { "MissileLauncher", "BDModularGuidance", "ModuleWeapon" };

        /// <summary>Whether a part of the vessel is a missile.</summary>
        public static bool IsMissile(Vessel v)
        {
            foreach (var part in v.parts)
                if (Carries(part, Missiles)) return true;
            return false;
        }

        /// <summary>A missile or weapon without lift of its own that hangs below the first lifting part up its
        /// parent chain, along up.</summary>
        public static bool IsWingStore(Part part, Vector3 up)
        {
            if (!Carries(part, Stores) || part.Modules.Contains("ModuleLiftingSurface")) return false;
            for (var p = part.parent; p != null; p = p.parent)
                if (p.Modules.Contains("ModuleLiftingSurface"))
                    return Vector3.Dot(part.transform.position - p.transform.position, up) < 0f;
            return false;
        }

        private static bool Carries(Part part, string[] modules)
        {
            foreach (var name in modules)
                if (part.Modules.Contains(name)) return true;
            return false;
        }
    }
}
