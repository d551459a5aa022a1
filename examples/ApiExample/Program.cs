// An example of PaintCanApi, as another mod would use it: a player takes a pattern from the lobby's
// paint can, then each member says what it gives.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using PaintCan;
using UnityEngine;

// Builds the same lobby and loads the same two plugins as the host, then has seat 0 punch the
// lobby's paint can until PaintCanApi gives it a patterned sprite, and prints what each API member
// returns. The later cases reuse that player, a seat 1 player who never touched the can, and null
// arguments, and end with a network match. The network flag is static and stays set, so it is
// switched on last.
Lobby.Build();
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "PaintCan.dll"), Path.Combine(AppContext.BaseDirectory, "MatchTarget.dll"));
var handler = ControllerHandler.Instance;
var player = handler.CreatePlayer(0);
var plain = handler.CreatePlayer(1);
// Thirty frames of 1/60 s let every behaviour start and update before the can is looked up;
// Lobby.Build itself puts no PaintCan under Map.
Engine.Frames(30);

Sprite Shape(string name, int size)
{
    var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
    // One opaque white pixel per cell, so a size of 256 gives 65,536 pixels.
    texture.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), size * size).ToArray());
    var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    sprite.name = name;
    return sprite;
}

var shape = Shape("badge", 256);
var can = GameManager.Instance.transform.Find("Map").Find("PaintCan").GetComponent<Rigidbody>();
// Each pass punches once and then runs 15 frames; the loop ends only when the call returns a
// sprite rather than null.
while (PaintCanApi.PatternedSprite(player, shape) == null)
{
    Lobby.Punch(player, can);
    Engine.Frames(15);
}
Console.WriteLine("P1 took " + player.GetComponent<CharacterInformation>().myMaterial.name + " from the can");

var font = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Example SDF" };
Console.WriteLine("HandlesTeams: " + PaintCanApi.HandlesTeams);
var text = PaintCanApi.PatternedText(player, font);
Console.WriteLine($"PatternedText(P1, font): '{text.name}', face texture '{text.GetTexture("_FaceTex").name}'");
var sprite = PaintCanApi.PatternedSprite(player, shape);
Console.WriteLine($"PatternedSprite(P1, 256 px shape): '{sprite.name}', {sprite.texture.width} x {sprite.texture.height} px");

var ahead = Shape("icon", 256);
PaintCanApi.PrepareSprite(ahead);
Engine.Frames(5);
var watch = Stopwatch.StartNew();
sprite = PaintCanApi.PatternedSprite(player, ahead);
Console.WriteLine($"PrepareSprite(shape), 5 frames, then PatternedSprite: '{sprite.name}' in {watch.Elapsed.TotalMilliseconds:0.00} ms, painted ahead by WarmUp");

Console.WriteLine("PatternedText(P1, null): " + (PaintCanApi.PatternedText(player, null)?.name ?? "null"));
Console.WriteLine("PatternedSprite(P1, null): " + (PaintCanApi.PatternedSprite(player, null)?.name ?? "null"));
Console.WriteLine("PatternedSprite(P2 in a plain colour, shape): " + (PaintCanApi.PatternedSprite(plain, shape)?.name ?? "null"));
MatchmakingHandler.IsNetworkMatch = true;
Console.WriteLine("PatternedSprite(P1, shape) in a network match: " + (PaintCanApi.PatternedSprite(player, shape)?.name ?? "null"));
Console.WriteLine("PatternedText(P1, font) in a network match: " + (PaintCanApi.PatternedText(player, font)?.name ?? "null"));
