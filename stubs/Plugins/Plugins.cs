// Stand-ins for the DropInMultiplayer and QuickRestart plug-ins: the compatibility layers look
// for them only by GUID and call nothing of theirs.
using BepInEx;

namespace DropInMultiplayer
{
    [BepInPlugin("com.niwith.DropInMultiplayer", "DropInMultiplayer", "1.0.0")]
    public sealed class DropInMultiplayerPlugin : BaseUnityPlugin { }
}

namespace QuickRestart
{
    [BepInPlugin("com.IkalaGaming.QuickRestart", "QuickRestart", "1.0.0")]
    public sealed class QuickRestartPlugin : BaseUnityPlugin { }
}
