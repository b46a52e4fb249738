/*
 * The example's own stand-in for the game's scene, built from the stand-ins in stubs/, and the
 * host's part: loading the plug-in as BepInEx does, showing the wrist menu, pressing its buttons
 * and letting frames pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravirix;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using Valve.VR;

public sealed class Scene
{
    public const int CeilingLayer = 9;

    public readonly FVRPlayerBody Body;
    public readonly Camera Eye;
    public readonly FVRMovementManager Movement;
    public readonly GameObject Ceiling;
    public GameObject Plugin;
    public List<WristMenuButton> Buttons;

    // The eye at eyeHeight under the body root, the neck 0.1 m below it, two hands whose poses
    // follow the root, and a ceiling at ceilingHeight when one is given.
    public Scene(float eyeHeight, float? ceilingHeight)
    {
        GM.Instance = new GameObject("GM").AddComponent<GM>();
        Body = new GameObject("PlayerBody").AddComponent<FVRPlayerBody>();
        Eye = new GameObject("EyeCam").AddComponent<Camera>();
        Eye.transform.SetParent(Body.transform, false);
        Eye.transform.localPosition = new Vector3(0f, eyeHeight, 0f);
        Body.EyeCam = Eye;
        Body.Head = Eye.transform;
        Body.NeckJointTransform = new GameObject("Neck").transform;
        Body.NeckJointTransform.SetParent(Eye.transform, false);
        Body.NeckJointTransform.localPosition = new Vector3(0f, -0.1f, 0f);
        Movement = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
        Movement.Hands = new[] { new GameObject("LeftHand"), new GameObject("RightHand") };
        foreach (var hand in Movement.Hands)
        {
            hand.AddComponent<SteamVR_Behaviour_Pose>().origin = Body.transform;
        }
        Movement.LM_TeleCast = 1 << CeilingLayer;
        if (ceilingHeight.HasValue)
        {
            Ceiling = new GameObject("Ceiling") { layer = CeilingLayer };
            Ceiling.AddComponent<Collider>();
            Ceiling.transform.localPosition = new Vector3(0f, ceilingHeight.Value, 0f);
        }
        GM.CurrentPlayerBody = Body;
        GM.CurrentMovementManager = Movement;
    }

    public float EyeHeight
    {
        get { return Eye.transform.position.y; }
    }

    // BepInEx loads the plug-in, then the wrist menu is shown with the page it created.
    public void Load()
    {
        Plugin = new GameObject("BepInEx_Manager");
        Plugin.AddComponent<QuickHeightAdjustment>();
        WristMenuAPI.Show();
        Buttons = WristMenuAPI.Sections.Last().Buttons;
    }

    // Presses the first button whose label starts with the text; false when none does.
    public bool Press(string text)
    {
        var button = Buttons.FirstOrDefault(b => text.Length > 0 && b.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        if (button == null)
        {
            return false;
        }
        button.Press();
        return true;
    }

    // Lets the time pass at 60 frames a second: the clock moves, the plug-in gets Update and the
    // game runs PlayerEntityUpdate.
    public void Pass(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds * 60f); frame++)
        {
            Time.deltaTime = 1f / 60f;
            Time.unscaledTime += Time.deltaTime;
            Plugin.SendMessage("Update");
            Body.PlayerEntityUpdate();
        }
    }

    public string Labels
    {
        get { return string.Join(" | ", Buttons.Select(b => b.Text)); }
    }
}
