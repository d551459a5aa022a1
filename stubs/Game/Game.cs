// Stand-in for the game's own classes that the mod uses (assembly Assembly-CSharp). Each holds the
// members the mod and the host's part call, with the plain behaviour their names give them.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class MatchmakingHandler
{
    public static bool IsNetworkMatch { get; set; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }
    public static bool stillInMenu = true;

    private void Awake() => Instance = this;
}

public class Controller : MonoBehaviour
{
    public int playerID;
    public bool isAI;
}

public class CharacterInformation : MonoBehaviour
{
    public Material myMaterial;
}

public class Fighting : MonoBehaviour
{
    /// <summary>What the current punch has struck.</summary>
    public List<Rigidbody> attackedNonTargetRigs = new List<Rigidbody>();
}

public class Weapons : MonoBehaviour { }
public class DamageParticle : MonoBehaviour { }
public class SetImageColor : MonoBehaviour { }

public class SetParticleColor : MonoBehaviour
{
    public bool setMaterialInstead;
}

public class HealthHandler : MonoBehaviour
{
    public float sinceDamage = 10f;

    public void TakeDamage() => sinceDamage = 0f;
    private void Update() => sinceDamage += Time.deltaTime;
}

/// <summary>Shows its start colour (sprites) or start material (meshes), white for a moment after a hit.</summary>
public class SetColorWhenDamaged : MonoBehaviour
{
    public Color startColor;
    public Material startMat;
    private HealthHandler health;
    private SpriteRenderer sprite;
    private MeshRenderer mesh;

    private void Awake()
    {
        health = GetComponentInParent<HealthHandler>();
        sprite = GetComponent<SpriteRenderer>();
        mesh = GetComponent<MeshRenderer>();
        if (sprite != null) startColor = sprite.color;
        if (mesh != null) startMat = mesh.sharedMaterial;
    }

    private void Update()
    {
        var hit = health != null && health.sinceDamage < 0.1f;
        if (sprite != null) sprite.color = hit ? Color.white : startColor;
        if (mesh != null && !hit) mesh.sharedMaterial = startMat;
    }
}

/// <summary>Lays its line along the body and keeps it in its start material.</summary>
public class SetLinePositions : MonoBehaviour
{
    private Material startMat;
    private LineRenderer line;

    private void Awake()
    {
        line = GetComponent<LineRenderer>();
        startMat = line.sharedMaterial;
    }

    private void Update()
    {
        line.SetPosition(0, transform.position + Vector3.down * 0.5f);
        line.SetPosition(1, transform.position + Vector3.up * 0.5f);
        line.sharedMaterial = startMat;
    }
}

/// <summary>The block shield: its first image wears the start colour, the second stays white.</summary>
public class BlockAnimation : MonoBehaviour
{
    private Color startColor;
    public Image img1;
    public Image img2;

    private void Awake() => startColor = img1.color;
    private void Update() => img1.color = startColor;
}

public class PunchForce : MonoBehaviour
{
    private Fighting fighting;
    public AudioClip[] clips;

    private void Awake() => fighting = GetComponentInParent<Fighting>();

    /// <summary>A rigidbody struck by this punch goes on the hit list once and is pushed away.</summary>
    private void OnCollisionEnter(Collision collision)
    {
        var rig = collision.rigidbody;
        if (rig == null || fighting.attackedNonTargetRigs.Contains(rig)) return;
        fighting.attackedNonTargetRigs.Add(rig);
        rig.velocity += (rig.position - transform.position).normalized * 6f;
    }
}

public class WinCounterUI : MonoBehaviour
{
    private Color[] mPlayerColors = new Color[4];
    private TextMeshProUGUI[] mPlayerWinTexts = new TextMeshProUGUI[4];

    /// <summary>One digit a seat, in the seat's game colour.</summary>
    private void Awake()
    {
        var font = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
        var colours = ControllerHandler.Instance.colors;
        for (var i = 0; i < 4; i++)
        {
            var digit = new GameObject("Wins P" + (i + 1));
            digit.transform.SetParent(transform, false);
            mPlayerColors[i] = i < colours.Length ? colours[i].color : Color.white;
            mPlayerWinTexts[i] = digit.AddComponent<TextMeshProUGUI>();
            mPlayerWinTexts[i].text = "0";
            mPlayerWinTexts[i].fontSharedMaterial = font;
            mPlayerWinTexts[i].color = mPlayerColors[i];
        }
    }
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance { get; private set; }

    /// <summary>The players' own materials, one a seat.</summary>
    public Material[] colors = new Material[0];
    public List<Controller> players = new List<Controller>();
    public GameObject playerPrefab;

    public List<Controller> ActivePlayers => players.Where(p => p != null && p.gameObject.activeInHierarchy).ToList();

    private void Awake() => Instance = this;

    /// <summary>A character from the prefab in the seat's colour, standing at the seat's spot.</summary>
    public Controller CreatePlayer(int playerID)
    {
        var go = Instantiate(playerPrefab);
        go.name = "Player " + (playerID + 1);
        go.transform.position = new Vector3(0f, -7.5f, playerID < 2 ? 8f - 2f * playerID : 8f + 2f * playerID);
        var player = go.GetComponent<Controller>();
        player.playerID = playerID;
        Paint(go, colors[playerID]);
        players.Add(player);
        go.SetActive(true);
        return player;
    }

    private static void Paint(GameObject go, Material mat)
    {
        foreach (var s in go.GetComponentsInChildren<SpriteRenderer>(true))
            if (s.tag != "DontChangeColor" && s.GetComponentInParent<Weapons>() == null) s.color = mat.color;
        foreach (var l in go.GetComponentsInChildren<LineRenderer>(true))
            if (l.GetComponentInParent<Weapons>() == null) l.sharedMaterial = mat;
        foreach (var m in go.GetComponentsInChildren<SetColorWhenDamaged>(true))
            if (m.GetComponent<MeshRenderer>() is { } mesh) mesh.sharedMaterial = mat;
        foreach (var i in go.GetComponentsInChildren<SetImageColor>(true)) i.GetComponent<Image>().color = mat.color;
        foreach (var b in go.GetComponentsInChildren<BlockAnimation>(true)) b.img1.color = mat.color;
        foreach (var p in go.GetComponentsInChildren<SetParticleColor>(true))
        {
            if (p.setMaterialInstead) p.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            else { var main = p.GetComponent<ParticleSystem>().main; main.startColor = mat.color; }
        }
        go.GetComponent<CharacterInformation>().myMaterial = mat;
    }
}
