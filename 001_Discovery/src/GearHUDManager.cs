/*
 * Turns five gear icons into buttons that call ClimbingGearSystem.Instance, then every frame shows
 * each icon only while its gear is owned and sets its opacity by whether it can be used. Start
 * wires the click listeners once, and Update polls the singleton and passes each slot's flags to
 * UpdateSlot. Every call passes isActive as false, so the pulse scale stays at 1.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the player's Climbing Gear HUD, providing clickable icons for usage,
/// showing only owned gear, dimming unusable gear, and pulsing visually during active abilities.
/// </summary>
public class GearHUDManager : MonoBehaviour
{
    [Header("Gear UI Slots (Icons)")]
    public GameObject glueGlovesIcon;
    public GameObject doubleJumpIcon;
    public GameObject dashIcon;
    public GameObject cloakIcon;
    public GameObject staminaJuiceIcon;

    [Header("Visual Settings")]
    public float activePulseAmount = 0.1f; // Scale intensity when ability is active
    public float pulseSpeed = 4f;          // Speed of the sine wave pulse

    private void Start()
    {
        // Each lambda reads Instance when clicked, not in Start, so the singleton only has to
        // exist by the time an icon is pressed.
        SetupButton(glueGlovesIcon, () => ClimbingGearSystem.Instance.UseGlueGloves());
        SetupButton(doubleJumpIcon, () => ClimbingGearSystem.Instance.UseDoubleJumpShoes());
        SetupButton(dashIcon, () => ClimbingGearSystem.Instance.UseDash());
        SetupButton(cloakIcon, () => ClimbingGearSystem.Instance.UseInvisibleCloak());
        SetupButton(staminaJuiceIcon, () => ClimbingGearSystem.Instance.UseStaminaJuice());
    }

    private void SetupButton(GameObject icon, UnityEngine.Events.UnityAction action)
    {
        if (icon == null) return;
        Button btn = icon.GetComponent<Button>();
        // A Button is added if the icon lacks one, so any icon GameObject becomes clickable.
        if (btn == null) btn = icon.AddComponent<Button>();
        btn.onClick.AddListener(action);
    }

    private void Update()
    {
        // Until the singleton exists, no refresh runs and the icons keep their scene state.
        if (ClimbingGearSystem.Instance == null) return;

        UpdateSlot(glueGlovesIcon, ClimbingGearSystem.Instance.hasGlueGloves, false, true);
        // An owned double jump stays visible but drops to 0.25 alpha once its uses reach zero.
        UpdateSlot(doubleJumpIcon, ClimbingGearSystem.Instance.hasDoubleJumpShoes, false, ClimbingGearSystem.Instance.doubleJumpUsesLeft > 0);
        UpdateSlot(dashIcon, ClimbingGearSystem.Instance.hasDash, false, ClimbingGearSystem.Instance.hasDash); // Usable if owned
        UpdateSlot(cloakIcon, ClimbingGearSystem.Instance.hasInvisibleCloak, false, ClimbingGearSystem.Instance.hasInvisibleCloak);
        UpdateSlot(staminaJuiceIcon, ClimbingGearSystem.Instance.hasStaminaJuice, false, ClimbingGearSystem.Instance.hasStaminaJuice);
    }

    private void UpdateSlot(GameObject icon, bool hasGear, bool isActive, bool isUsable)
    {
        if (icon == null) return;

        // activeSelf is checked first so SetActive is only called on a change.
        if (icon.activeSelf != hasGear) icon.SetActive(hasGear);

        if (hasGear)
        {
            float scaleMult = isActive ? activePulseAmount : 0f;
            // With scaleMult 0.1 and pulseSpeed 4, the scale swings between 0.9 and 1.1 every 1.57
            // s. With 0 it stays at 1.
            float pulse = 1f + Mathf.Sin(Time.time * pulseSpeed) * scaleMult;
            icon.transform.localScale = new Vector3(pulse, pulse, 1f);

            Image img = icon.GetComponent<Image>();
            if (img != null)
            {
                // Active is opaque, usable is 0.8 alpha, and anything else is 0.25 alpha.
                if (isActive) img.color = Color.white;
                else if (isUsable) img.color = new Color(1f, 1f, 1f, 0.8f);
                else img.color = new Color(1f, 1f, 1f, 0.25f);
            }
        }
    }
}
