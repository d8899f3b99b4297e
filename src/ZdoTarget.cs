/*
 * Two UI option enums, plus a target that keeps only a ZDOID and looks up its ZDO and scene
 * ZNetView anew on each access, giving null without a manager, ZDO or scene.
 */
namespace Tractor
{
    public enum UiFont
    {
        Game,
        AveriaSans
    }

    public enum UiTheme
    {
        Vanilla,
        Dark
    }

    public sealed class ZdoTarget
    {
        public ZDOID Id { get; }
        public ZdoTarget(ZDOID id) { Id = id; }
        public ZDO Zdo => ZDOMan.instance?.GetZDO(Id);
        public ZNetView NetView
        {
            get
            {
                ZDO z = Zdo;
                if (z == null || !ZNetScene.instance) return null;
                return ZNetScene.instance.FindInstance(z);
            }
        }
    }
}
