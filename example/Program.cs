// The host's part: the game's scene, the plugin started as the mod loader starts it, and a portal for
// each name given. Unity's stand-in reads -nographics from the command line.
using Belvodex;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

new GameObject("_NetScene").AddComponent<ZNetScene>();
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<PortalNameBoardsPlugin>();

var portals = args.Where(name => name != "-nographics").Select((name, i) =>
{
    var portal = Object.Instantiate(ZNetScene.instance.GetPrefab("portal"), null, false).GetComponent<TeleportWorld>();
    portal.transform.localPosition = new Vector3(5 * i, 0, 0);
    portal.SetText(name);
    return portal;
}).ToList();
for (var tick = 0; tick < 3; tick++)
    foreach (var portal in portals) portal.UpdatePortal();

foreach (var portal in portals)
{
    var board = portal.gameObject.GetComponentInChildren<TextMeshProUGUI>(true);
    Console.WriteLine(board == null ? $"portal '{portal.GetText()}' has no board" : $"portal '{portal.GetText()}' shows '{board.text}'");
}
Object.Destroy(loader);
