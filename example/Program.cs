// The start: plays the host's part through the stand-ins in stubs/. The game starts and loads the
// plug-in, a player rides a sled down a snowy Mountain slope and onto bare Meadows ground, gets
// off, hauls the sled over bare ground, then pulls the vanilla cart through snow.
using System;
using System.Linq;
using UnityEngine;
using WinterSled;
using Object = UnityEngine.Object;

StandInGame.Start(typeof(Plugin));

// The ground: a snowy Mountain slope, and bare Meadows ground beside it.
Collider Terrain(string name, Heightmap.Biome biome, Vector3 at)
{
    var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
    go.transform.position = at + Vector3.down * 0.5f;
    go.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
    go.AddComponent<Heightmap>().m_biome = biome;
    return go.GetComponent<Collider>();
}
var snow = Terrain("mountain", Heightmap.Biome.Mountain, Vector3.zero);
var meadows = Terrain("meadows", Heightmap.Biome.Meadows, new Vector3(0f, 0f, 100f));
var slope = Quaternion.AngleAxis(15f, Vector3.right) * Vector3.up;

var sled = Object.Instantiate(ZNetScene.instance.GetPrefab("WinterSled"), Vector3.zero, Quaternion.identity);
var body = sled.GetComponent<Rigidbody>();
var controller = sled.GetComponent<SledController>();
var audio = sled.GetComponent<SledAudio>();

var player = StandInGame.SpawnPlayer(new Vector3(1.5f, 0f, 0f));
Player.m_localPlayer = player;
Frames.Step();

// The engine's part: the runners touch the ground, which holds the sled up, and gravity pulls
// along the slope.
void Runners(Collider ground, Vector3 normal)
{
    float into = Vector3.Dot(body.linearVelocity, normal);
    if (into < 0f) body.linearVelocity -= normal * into;
    var contacts = sled.GetComponentsInChildren<CapsuleCollider>(true).Where(c => c.name is "runner_left" or "runner_right")
        .Select(r => new ContactPoint(r.transform.position, normal, r, ground)).ToArray();
    sled.SendMessage("OnCollisionStay", new Collision(Vector3.zero, contacts));
    body.AddForce(Vector3.ProjectOnPlane(Physics.gravity, normal), ForceMode.Acceleration);
}

void Report(string part, bool sledToo = true)
{
    Console.WriteLine($"--- {part}");
    if (sledToo)
    {
        Console.WriteLine($"sled: surface {controller.Surface}, speed {controller.Speed:0.00} m/s");
        Console.WriteLine($"sound: {audio.Describe()}");
    }
    foreach (var effect in player.GetSEMan().GetStatusEffects())
        Console.WriteLine($"player: {Localization.instance.Localize(effect.m_name)} [{effect.GetIconText()}]");
    if (player.m_moveDir != Vector3.zero) Console.WriteLine($"player: walking at {player.m_currentVel.magnitude:0.00} m/s");
}

player.Interact(sled.GetComponentInChildren<SledSeat>().gameObject, false, false);
Console.WriteLine($"hint: {player.LastMessage}");
Runners(snow, slope);
Frames.Step(1, () => Runners(snow, slope));
player.SetControls(Vector3.forward);
player.SetControls(Vector3.zero);
Frames.Run(3f, () => Runners(snow, slope));
Report("riding down the snowy slope");

sled.transform.position = new Vector3(0f, 0f, 100f);
Frames.Run(2f, () => Runners(meadows, Vector3.up));
Report("onto bare Meadows ground");

player.SetControls(Vector3.zero, jump: true);
Frames.Step();
Console.WriteLine($"got off at {player.transform.position}, sled speed {controller.Speed:0.00} m/s");

body.linearVelocity = Vector3.zero;
var vagon = sled.GetComponent<Vagon>();
player.transform.position = vagon.m_attachPoint.position;
player.Interact(sled, false, false);
player.SetControls(Vector3.forward);
// The rope keeps the sled at the player's pace.
Frames.Run(2f, () => { body.linearVelocity = player.GetVelocity(); Runners(meadows, Vector3.up); });
Report("hauling the sled over bare ground");
player.SetControls(Vector3.zero);
player.Interact(sled, false, false);
Frames.Run(1f);

var cart = Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), new Vector3(10f, 0f, 0f), Quaternion.identity);
player.transform.position = cart.GetComponent<Vagon>().m_attachPoint.position;
player.Interact(cart, false, false);
player.SetControls(Vector3.forward);
Frames.Run(1f);
Report("pulling the vanilla cart through snow", false);
