// Stand-in for small parts of the game (Valheim, global namespace): the stable string hash, the
// interaction interfaces, localization, input, HUD and audio manager, and the local peer's id.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

/// <summary>Stand-in only: the one network peer this process is.</summary>
public static class LocalPeer
{
    public const long Id = 1;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    /// <summary>Stand-in only: whether the player's last input came from a gamepad.</summary>
    public static bool GamepadActive;

    public static bool IsGamepadActive() => GamepadActive;
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public float m_staminaFlashTime = -1f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void StaminaBarEmptyFlash() => m_staminaFlashTime = Time.time;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    public AudioMixer m_masterMixer;

    private void Awake() => instance = this;
}

/// <summary>Replaces $keys with the current language's words; an unknown key stays as it is.</summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public void SetLanguage(string language) => m_language = language;

    /// <summary>Stand-in only: where Jotunn's translations arrive.</summary>
    public void AddWords(string language, Dictionary<string, string> words)
    {
        if (!m_words.TryGetValue(language, out var table)) m_words[language] = table = new Dictionary<string, string>();
        foreach (var pair in words) table[pair.Key] = pair.Value;
    }

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        m_words.TryGetValue(m_language, out var table) && table.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
