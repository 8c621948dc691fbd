/*
 * Tests the CoolerMultiplayer layers for other plug-ins, using the plug-in classes the test build
 * provides. The covered cases are the survivor list sent when someone joins a run in progress, and
 * the run start that waits for ready connections. The tests also cover giving items to locked
 * players through DropItem and its addition, the dragged item's icon, and HUDdleUP's tooltip text
 * and cooldown panel. The last test loads the game and the plug-in into a separate load context.
 * It then checks that layers whose plug-in is missing patch nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Xunit;

public class CompatTests : GameTest
{
    /// <summary>
    /// Makes a network user with a local user but no master or body, as for someone who has just
    /// joined.
    /// </summary>
    private static NetworkUser Joiner(string name)
    {
        var user = new GameObject(name).AddComponent<NetworkUser>();
        user.userName = name;
        user.localUser = new LocalUser { currentNetworkUser = user };
        return user;
    }

    /// <summary>
    /// A has no master, so only A's list command is expected. Nothing is in the chat at 0.9 s, and
    /// the line is there by 1.2 s. B, who came with a master, adds nothing.
    /// </summary>
    [Fact]
    public void JoiningARunInProgressListsSurvivorsASecondLaterUnlessAMasterCame()
    {
        Joiner("A");
        var b = World.Player("B", Vector3.zero);
        b.User.localUser = new LocalUser { currentNetworkUser = b.User };
        int chat = Chat.readOnlyLog.Count;
        Time.Simulate(0.9f);
        Assert.Equal(chat, Chat.readOnlyLog.Count);
        Time.Simulate(0.3f);
        Assert.Equal(new[] { "A: /list_survivors" }, Chat.readOnlyLog.Skip(chat));
    }

    /// <summary>
    /// The connection is not ready, so two StartRun calls within 1 s start nothing. Once it is
    /// ready, a single Run appears within 0.1 s. Not ready again, the run must wait past 9.5 s yet
    /// exist by 10.5 s. A lobby destroyed with a start pending must not block a new lobby, whose
    /// StartRun runs at once while every connection is ready.
    /// </summary>
    [Fact]
    public void RunStartsOnceEveryConnectionIsReadyOrAfterTenSeconds()
    {
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        var lobby = new GameObject("PreGame").AddComponent<PreGameController>();
        var connection = new NetworkConnection();
        NetworkServer.AddExternalConnection(connection);
        try
        {
            lobby.StartRun();
            Time.Simulate(1f);
            lobby.StartRun();
            Assert.False(Run.instance);
            connection.isReady = true;
            Time.Simulate(0.1f);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Run>());
            UnityEngine.Object.Destroy(Run.instance.gameObject);
            connection.isReady = false;
            lobby.StartRun();
            Time.Simulate(9.5f);
            Assert.False(Run.instance);
            Time.Simulate(1f);
            Assert.True(Run.instance);
            UnityEngine.Object.Destroy(Run.instance.gameObject);
            lobby.StartRun();
            UnityEngine.Object.Destroy(lobby.gameObject);
            connection.isReady = true;
            new GameObject("PreGame").AddComponent<PreGameController>().StartRun();
            Assert.True(Run.instance);
        }
        finally
        {
            // NetworkServer's connection list is static and outlives this test, so the connection
            // is always taken out again.
            NetworkServer.RemoveExternalConnection(connection);
        }
    }

    /// <summary>
    /// B is locked, yet each of the two give paths must report success and add its scrap, for two
    /// in all.
    /// </summary>
    [Fact]
    public void ItemsReachLockedInventoriesThroughDropItemAndItsAddition()
    {
        var b = World.Player("B", Vector3.zero);
        Dropitem.Users.lockedUserIds.Add(b.User.netId);
        Assert.True(Dropitem.Give.Give_Item(b.User, RoR2Content.Items.ScrapWhite.itemIndex));
        Assert.True(DropItemAddition.DropReplacement.GiveItem(b.User, RoR2Content.Items.ScrapWhite.itemIndex));
        Assert.Equal(2, b.Inventory.GetItemCountPermanent(RoR2Content.Items.ScrapWhite.itemIndex));
    }

    /// <summary>
    /// The begin-drag event goes to the DragItem on the icon. Its drag image must reuse the very
    /// texture the icon shows.
    /// </summary>
    [Fact]
    public void DraggedItemShowsTheItemIconsImage()
    {
        var icon = new GameObject("ItemIcon").AddComponent<ItemIcon>();
        var drag = icon.gameObject.AddComponent<Dropitem.DragItem>();
        icon.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = RoR2Content.Items.ScrapWhite.itemIndex });
        ExecuteEvents.Execute(icon.gameObject, new PointerEventData(null), ExecuteEvents.beginDragHandler);
        Assert.Same(icon.asyncRawImage.renderer.texture, drag.dragIcon.texture);
    }

    /// <summary>
    /// Binding the same section and key returns the plug-in's own entry, so setting it here changes
    /// what the plug-in reads. The setting is turned back on before the last check, which shows the
    /// text is chosen when SetItemIndex runs.
    /// </summary>
    [Fact]
    public void TooltipShowsHUDdleUPsDescriptionWhileItsSettingIsOn()
    {
        var setting = Chainloader.PluginInfos["itsschwer.HUDdleUP"].Instance.Config.Bind("Tooltips", "Fuller Item Descriptions", true, "");
        var icon = new GameObject("ItemIcon").AddComponent<ItemIcon>();
        var item = World.Item("Tooltip");
        icon.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = item.itemIndex });
        Assert.Equal("Tooltip pickup\n\nTooltip description", icon.tooltipProvider.bodyText);
        setting.Value = false;
        icon.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = item.itemIndex });
        setting.Value = true;
        Assert.Equal("Tooltip description", icon.tooltipProvider.bodyText);
    }

    /// <summary>
    /// The panel must show next both when it sits in another set of the slot and, after removal,
    /// when it sits in the next slot.
    /// </summary>
    [Fact]
    public void CooldownPanelShowsTheNextSetsOrNextSlotsEquipment()
    {
        var a = World.Player("A", Vector3.zero);
        var hud = new GameObject("HUD").AddComponent<HUD>();
        hud.localUserViewer = new LocalUser { currentNetworkUser = a.User };
        var panel = new GameObject("Panel").AddComponent<HUDdleUP.Behaviours.EquipmentCooldownPanel>();
        panel.transform.SetParent(hud.transform);
        EquipmentIndex first = EquipmentCatalog.Register(new EquipmentDef()).equipmentIndex, next = EquipmentCatalog.Register(new EquipmentDef()).equipmentIndex;
        a.Inventory.SetEquipment(new EquipmentState(first), 0, 0);
        a.Inventory.SetEquipment(new EquipmentState(next), 0, 1);
        Time.Simulate(0.1f);
        Assert.Equal(next, panel.shownEquipment);
        a.Inventory.RemoveEquipment(next);
        a.Inventory.SetEquipment(new EquipmentState(next), 1, 0);
        Time.Simulate(0.1f);
        Assert.Equal(next, panel.shownEquipment);
    }

    // The loader on its own, with the plug-in and without the other plug-ins.
    private sealed class Alone : AssemblyLoadContext
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        protected override Assembly Load(AssemblyName name) =>
            File.Exists(Path.Combine(Folder, name.Name + ".dll")) ? LoadFromAssemblyPath(Path.Combine(Folder, name.Name + ".dll")) : null;
    }

    /// <summary>
    /// The plug-in paths point at the temporary folder, so the loader finds CoolerMultiplayer and
    /// no other plug-in. Harmony's patch list covers the whole process, so it is narrowed to this
    /// copy of the game. The crafting layer is expected to patch SubmitChoice. The layers for the
    /// missing plug-ins must patch neither StartRun nor SetItemIndex, nor subscribe to
    /// onPostNetworkUserStart.
    /// </summary>
    [Fact]
    public void AbsentPluginsLayersAreNotStartedAndHookNothing()
    {
        var alone = new Alone();
        foreach (var file in new[] { "Game.dll", "CoolerMultiplayer.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(alone.Folder, file));
        var game = alone.LoadFromAssemblyName(new AssemblyName("Game"));
        game.GetType("BepInEx.Paths").GetProperty("PluginPath").SetValue(null, alone.Folder);
        game.GetType("BepInEx.Paths").GetProperty("BepInExRootPath").SetValue(null, alone.Folder);
        game.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("Start").Invoke(null, null);
        var hooked = HarmonyLib.Harmony.GetAllPatchedMethods().Where(m => m.Module.Assembly == game).Select(m => m.Name).ToArray();
        Assert.Contains("SubmitChoice", hooked);
        Assert.DoesNotContain("StartRun", hooked);
        Assert.DoesNotContain("SetItemIndex", hooked);
        Assert.Null(game.GetType("RoR2.NetworkUser").GetField("onPostNetworkUserStart", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
    }
}
