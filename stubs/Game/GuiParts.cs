// Stand-in for the game's smaller GUI pieces (TextInput, Menu, UIGamePad, UIInputHint, UIInputHandler, ButtonTextColor, DamageText, GameCamera): plain state a run or a test can read.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UIInputHint : MonoBehaviour
{
    [Serializable]
    public class InputLayoutElement
    {
        public GameObject m_hintObject;
    }

    public GameObject m_gamepadHint;
    public GameObject m_mouseKeyboardHint;
    public GameObject m_gamepadMouseHint;
    public List<InputLayoutElement> m_inputLayoutSettings = new();
}

public class UIInputHandler : MonoBehaviour
{
}

public class ButtonTextColor : MonoBehaviour
{
}

public class DamageText : MonoBehaviour
{
    public struct WorldTextInstance
    {
        public HitData.DamageModifier m_type;
        public Vector3 m_worldPos;
        public float m_dmg;
        public bool m_mySelf;
    }

    public static DamageText instance;

    // Every damage number shown, oldest first.
    public readonly List<WorldTextInstance> m_worldTexts = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_dmg = dmg, m_mySelf = player });
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Behaviour m_heatDistortImageEffect;
    public float m_shakeIntensity;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The camera follows the local player.
    private void LateUpdate()
    {
        // Here the camera sits exactly on the player's position, with no offset, zoom or turning,
        // whereas the game's camera stays behind and above the player.
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position;
    }

    // A shake felt within range of the camera, weaker with distance.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        float felt = strength * (1f - distance / range);
        m_shakeIntensity = continous ? Mathf.Max(m_shakeIntensity, felt) : m_shakeIntensity + felt;
    }
}
