/*
 * Exposes ZDOMan's private ID-to-ZDO dictionary through a compiled Harmony field reference instead
 * of per-call reflection.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace Tractor;
public static class Access
{
    private readonly static AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> _zdosById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    public static Dictionary<ZDOID, ZDO> ZdosById(ZDOMan zdoMan) => _zdosById(zdoMan);
}
