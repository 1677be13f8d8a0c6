/*
 * Runs a free-flying build camera for the local player. Each frame, Update reads the right-hand
 * item through reflection and toggles the camera with a hotkey, but only while a Tool-type item or
 * a Hoe is held. While the camera is active, the same loop moves the shared static CameraPosition
 * and CameraRotation from keyboard and mouse, refreshes a spotlight and picks up nearby item
 * drops. Nested Harmony patches read those statics to place the game camera, block character
 * input, aim placement and the demister from the camera, and centre network scene loading on it.
 * Activation saves the eye's local position, and both the LateUpdate postfix and
 * DeactivateBuildCamera write it back.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using BepInEx.Configuration;

namespace MyValheimBuildCamera
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class BuildCameraBase : BaseUnityPlugin
    {
        private const string ModGUID = "SeltariaBuildCamera";
        private const string ModName = "My Build Camera";
        private const string ModVersion = "1.0.8";

        /// <summary>
        /// Created once in Awake with ModGUID as its id; it is kept so the patches stay tied to one
        /// Harmony instance.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// The single switch read by Update and by every nested patch class below; it starts false,
        /// so nothing is overridden until the hotkey is pressed.
        /// </summary>
        public static bool CameraActive = false;
        
        // Cached reflection handle for the item held in the right hand
        private static readonly FieldInfo rightItemField = typeof(Humanoid).GetField("m_rightItem", BindingFlags.Instance | BindingFlags.NonPublic);

        // Config Entries
        public static ConfigEntry<float> MoveSpeedMultiplier;
        public static ConfigEntry<float> ResourcePickupRange;
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<bool> EnableDemisterCheck;
        public static ConfigEntry<bool> EnableCameraLight;
        public static ConfigEntry<float> CameraLightIntensity;
        public static ConfigEntry<float> CameraLightRange;
        public static ConfigEntry<bool> InvertMouseY;
        public static ConfigEntry<float> MouseSensitivity;

        /// <summary>
        /// World-space pose of the flying camera. It is seeded from the eye on activation, changed
        /// only by MoveCamera, and read by the light, the pickup loop and the patches.
        /// </summary>
        public static Vector3 CameraPosition;
        public static Quaternion CameraRotation;
        
        // Saved local eye position of the player
        public static bool EyePositionSaved = false;
        /// <summary>
        /// Stored relative to the eye's parent, and meaningful only while EyePositionSaved is true.
        /// </summary>
        public static Vector3 OriginalEyePosition;
        
        /// <summary>
        /// Null whenever no light exists; only UpdateCameraLight creates or destroys it.
        /// </summary>
        private static GameObject cameraLightObject;

        private void Awake()
        {
            // Each Bind returns an entry whose Value is read where it is used, often every frame,
            // so most settings take effect without rebinding.
            ToggleKey = Config.Bind<KeyCode>("Hotkeys", "Toggle build mode", KeyCode.B, "The key used to toggle the build camera.");
            MoveSpeedMultiplier = Config.Bind<float>("General", "Camera Move Speed Multiplier", 3.0f, "Multiplier for camera flight and movement speed.");
            ResourcePickupRange = Config.Bind<float>("General", "Resource Pickup Range", 10.0f, "The radius around the camera within which items are actively picked up.");
            EnableDemisterCheck = Config.Bind<bool>("General", "Enable Camera Demister", true, "Enables Wisplight demister functionality around the flying camera position.");
            
            // Camera Flashlight Configurations
            EnableCameraLight = Config.Bind<bool>("Camera Light", "Enable Light", true, "Enables a building flashlight attached to the camera.");
            CameraLightIntensity = Config.Bind<float>("Camera Light", "Light Intensity", 1.5f, "The brightness intensity of the camera flashlight.");
            CameraLightRange = Config.Bind<float>("Camera Light", "Light Range", 40f, "How far the camera flashlight shines.");
            
            // Mouse & Controls Tuning
            InvertMouseY = Config.Bind<bool>("Controls & Comfort", "Invert Mouse Y", false, "Inverts the vertical mouse lookup controls.");
            MouseSensitivity = Config.Bind<float>("Controls & Comfort", "Mouse Sensitivity Multiplier", 1.0f, "Adjusts the mouse look sensitivity while using the camera.");

            harmony = new Harmony(ModGUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
            // classes below.
            harmony.PatchAll();
            Logger.LogInfo(ModName + " v" + ModVersion + " successfully started!");
        }

        private void Update()
        {
            // With no local player there is nothing to follow; camera state is left as it is.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Read the item currently held in the right hand
            ItemDrop.ItemData heldItem = null;
            // If the field lookup failed, heldItem stays null and the item counts as not a tool,
            // so an active camera is switched off below.
            if (rightItemField != null)
            {
                heldItem = (ItemDrop.ItemData)rightItemField.GetValue(Player.m_localPlayer);
            }

            bool isHoldingHammerOrHoe = false;
            if (heldItem != null)
            {
                // For example, an item whose shared type is Tool passes, and so does one whose
                // drop prefab is named "Hoe" even when its type is not Tool.
                bool isToolType = heldItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
                bool isHoeItem = heldItem.m_dropPrefab != null && heldItem.m_dropPrefab.name == "Hoe";
                isHoldingHammerOrHoe = isToolType || isHoeItem;
            }

            // Auto-disable if camera is flying but player equips a regular sword or shield
            if (CameraActive && !isHoldingHammerOrHoe)
            {
                // This check runs before the hotkey, so unequipping the tool ends flight in that
                // frame and the hotkey cannot start it again until a tool is held.
                DeactivateBuildCamera();
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Build Camera: Disabled", 0, null);
                return;
            }

            // Handle explicit toggle hotkey; a key typed while chat or the console has focus does not toggle
            if (isHoldingHammerOrHoe && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && Input.GetKeyDown(ToggleKey.Value))
            {
                // The same key flips between on and off; the branch below does the setup or
                // teardown for the new state.
                CameraActive = !CameraActive;
                if (CameraActive)
                {
                    // Lock in your exact building point-of-view upon flight start
                    if (Player.m_localPlayer.m_eye != null)
                    {
                        // Saved so the placement patch can move the eye into the camera each frame
                        // while the LateUpdate patch and deactivation put it back here.
                        OriginalEyePosition = Player.m_localPlayer.m_eye.transform.localPosition;
                        EyePositionSaved = true;
                    }

                    // Seeding from the eye's world pose starts the flight exactly where the player
                    // was looking.
                    CameraPosition = Player.m_localPlayer.m_eye.transform.position;
                    CameraRotation = Player.m_localPlayer.m_eye.transform.rotation;
                    
                    // Called right away so the light appears at the new pose in this frame rather
                    // than the next.
                    UpdateCameraLight();
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Build Camera: Enabled", 0, null);
                }
                else
                {
                    DeactivateBuildCamera();
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Build Camera: Disabled", 0, null);
                }
            }

            // Process free-flying camera inputs and automation when active
            if (CameraActive)
            {
                // Do not process movement or mouse input while chat or console is open
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    // Returning here freezes the camera pose and the light and skips pickup until
                    // chat loses focus.
                    return;
                }
                if (Console.IsVisible())
                {
                    return;
                }

                MoveCamera();
                UpdateCameraLight();
                
                // Run vacuum loop
                ExecuteCameraAutoPickup();
            }
        }

        private void DeactivateBuildCamera()
        {
            // Cleared first so UpdateCameraLight takes its destroy branch and the patches stop
            // overriding from the next call on.
            CameraActive = false;
            UpdateCameraLight();

            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Put the eye back at its saved local position
            if (EyePositionSaved && Player.m_localPlayer.m_eye != null)
            {
                // Clearing the flag afterwards stops the LateUpdate patch and later deactivations
                // from writing this stale value again.
                Player.m_localPlayer.m_eye.transform.localPosition = OriginalEyePosition;
                EyePositionSaved = false;
            }

            // Move the game camera back to the player's eye
            GameCamera gameCam = GameCamera.instance;
            if (gameCam != null)
            {
                // The camera transform and its private m_tmpPos and m_tmpRot fields are all set to
                // the eye, so they no longer hold the last flying pose.
                gameCam.transform.position = Player.m_localPlayer.m_eye.transform.position;
                gameCam.transform.rotation = Player.m_localPlayer.m_eye.transform.rotation;

                FieldInfo tmpPosField = typeof(GameCamera).GetField("m_tmpPos", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo tmpRotField = typeof(GameCamera).GetField("m_tmpRot", BindingFlags.Instance | BindingFlags.NonPublic);
                
                if (tmpPosField != null)
                {
                    tmpPosField.SetValue(gameCam, Player.m_localPlayer.m_eye.transform.position);
                }
                if (tmpRotField != null)
                {
                    tmpRotField.SetValue(gameCam, Player.m_localPlayer.m_eye.transform.rotation);
                }
            }
        }

        private void MoveCamera()
        {
            // Scaled by frame time, so speed is per second. With the default multiplier of 3 the
            // camera moves 5 × 3 = 15 units per second, or 37.5 with Shift held.
            float moveSpeed = 5f * MoveSpeedMultiplier.Value * Time.deltaTime;
            
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                moveSpeed *= 2.5f;
            }

            Vector3 moveInput = Vector3.zero;

            // Horizontal keys follow the full rotation, pitch included, so W while looking down
            // also descends. Space and Left Ctrl always use world up and down.
            if (Input.GetKey(KeyCode.W)) moveInput += CameraRotation * Vector3.forward;
            if (Input.GetKey(KeyCode.S)) moveInput += CameraRotation * Vector3.back;
            if (Input.GetKey(KeyCode.A)) moveInput += CameraRotation * Vector3.left;
            if (Input.GetKey(KeyCode.D)) moveInput += CameraRotation * Vector3.right;
            
            if (Input.GetKey(KeyCode.Space)) moveInput += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) moveInput += Vector3.down;

            // Position is applied before the UI check below, so the camera still moves while the
            // inventory or a menu is open; only mouse look is blocked.
            CameraPosition += moveInput * moveSpeed;

            // An unlocked cursor means the mouse is being used for the UI, so look input is
            // ignored.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Hud.IsPieceSelectionVisible() || Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }

            float mouseX = Input.GetAxisRaw("Mouse X") * MouseSensitivity.Value;
            float mouseY = Input.GetAxisRaw("Mouse Y") * MouseSensitivity.Value;

            // A dead zone: after sensitivity, any axis value below 0.05 in size is dropped so
            // small drift does not rotate the camera.
            if (Mathf.Abs(mouseX) < 0.05f) mouseX = 0f;
            if (Mathf.Abs(mouseY) < 0.05f) mouseY = 0f;

            // Each axis unit turns the camera by 2 degrees. Pitch is read in [-180, 180) and kept
            // within 89 degrees of level, so the view never tips over past straight up or down.
            // Roll is forced to 0 so the horizon stays level.
            Vector3 currentEuler = CameraRotation.eulerAngles;
            // For example, a stored pitch of 350 becomes -10, so the clamp below acts on the
            // signed angle rather than on 350.
            if (currentEuler.x > 180f) currentEuler.x -= 360f;
            
            if (InvertMouseY.Value)
            {
                // With the default setting, moving the mouse up by 1.5 units lowers pitch by 3
                // degrees, which turns the view upward; inverting flips that.
                currentEuler.x += mouseY * 2.0f;
            }
            else
            {
                currentEuler.x -= mouseY * 2.0f;
            }
            currentEuler.x = Mathf.Clamp(currentEuler.x, -89f, 89f);
            
            currentEuler.y += mouseX * 2.0f;
            currentEuler.z = 0f;

            CameraRotation = Quaternion.Euler(currentEuler);
        }

        /// <summary>
        /// Keeps the spotlight in step with the camera state. It is called on activation, every
        /// active frame and on deactivation.
        /// </summary>
        private void UpdateCameraLight()
        {
            if (CameraActive && EnableCameraLight.Value)
            {
                // Created lazily on first need as a spot light with a fixed 60 degree cone.
                if (cameraLightObject == null)
                {
                    cameraLightObject = new GameObject("BuildCameraLight");
                    Light lightComponent = cameraLightObject.AddComponent<Light>();
                    lightComponent.type = LightType.Spot;
                    lightComponent.spotAngle = 60f;
                }

                // Intensity and range are reapplied on every call, so config edits show up while
                // flying.
                Light currentLight = cameraLightObject.GetComponent<Light>();
                currentLight.intensity = CameraLightIntensity.Value;
                currentLight.range = CameraLightRange.Value;
                
                cameraLightObject.transform.position = CameraPosition;
                cameraLightObject.transform.rotation = CameraRotation;
            }
            else if (cameraLightObject != null)
            {
                // Unity's Object.Destroy removes the light. Nulling the field lets the next
                // activation create a fresh one.
                Destroy(cameraLightObject);
                cameraLightObject = null;
            }
        }

        /// <summary>
        /// Picks up every valid item drop within ResourcePickupRange of the camera, not of the
        /// player, and runs once per active frame.
        /// </summary>
        private void ExecuteCameraAutoPickup()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Searches the whole scene each frame without sorting, so the cost grows with the
            // number of loaded drops.
            ItemDrop[] itemDrops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);

            foreach (ItemDrop itemDrop in itemDrops)
            {
                if (itemDrop == null)
                {
                    continue;
                }

                ZNetView nv = itemDrop.GetComponent<ZNetView>();
                // Drops without a valid network view are skipped, since ownership and network
                // destroy below depend on it.
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }

                float distance = Vector3.Distance(CameraPosition, itemDrop.transform.position);

                // With the default range of 10, a drop 9.5 units from the camera is taken and one
                // 10.5 units away is left.
                if (distance <= ResourcePickupRange.Value)
                {
                    if (!nv.IsOwner())
                    {
                        // Ownership is claimed before the item is added, so this client becomes
                        // the owner of the drop it then destroys.
                        nv.ClaimOwnership();
                    }

                    // The drop is destroyed only when AddItem reports success; otherwise it stays
                    // and is tried again next frame.
                    if (Player.m_localPlayer.GetInventory().AddItem(itemDrop.m_itemData))
                    {
                        Player.m_localPlayer.ShowPickupMessage(itemDrop.m_itemData, itemDrop.m_itemData.m_stack);
                        if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(itemDrop.gameObject);
                        }
                    }
                }
            }
        }

        // -------------------------------------------------------------------------------------------
        // HARMONY PATCHES
        // -------------------------------------------------------------------------------------------
        /// <summary>
        /// Places the game camera at the build camera position while the build camera is active.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        static class GameCamera_Patch
        {
            /// <summary>
            /// Looked up once when the class is initialised; a null result just skips that write.
            /// </summary>
            private static FieldInfo tmpPosField = typeof(GameCamera).GetField("m_tmpPos", BindingFlags.Instance | BindingFlags.NonPublic);
            private static FieldInfo tmpRotField = typeof(GameCamera).GetField("m_tmpRot", BindingFlags.Instance | BindingFlags.NonPublic);

            /// <summary>
            /// Returning false skips the game's own UpdateCamera, so only the build camera pose is
            /// applied; returning true lets the original run normally.
            /// </summary>
            static bool Prefix(GameCamera __instance)
            {
                if (BuildCameraBase.CameraActive)
                {
                    __instance.transform.position = BuildCameraBase.CameraPosition;
                    __instance.transform.rotation = BuildCameraBase.CameraRotation;

                    if (tmpPosField != null) tmpPosField.SetValue(__instance, BuildCameraBase.CameraPosition);
                    if (tmpRotField != null) tmpRotField.SetValue(__instance, BuildCameraBase.CameraRotation);

                    return false; 
                }

                return true;
            }
        }

        /// <summary>
        /// Suppresses character body locomotion so the character safely stays rooted.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        static class PlayerController_Patch
        {
            /// <summary>
            /// False skips TakeInput entirely while flying, so movement keys drive only the camera
            /// and not the character.
            /// </summary>
            static bool Prefix()
            {
                return !BuildCameraBase.CameraActive;
            }
        }

        /// <summary>
        /// Aims placement from the camera position and direction and extends the placement distance.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static class Player_UpdatePlacement_Patch
        {
            /// <summary>
            /// The triple-underscore parameters bind the player's private fields by name, and ref
            /// makes the writes reach the instance before UpdatePlacement runs.
            /// </summary>
            static void Prefix(Player __instance, ref Vector3 ___m_lookDir, ref float ___m_maxPlaceDistance)
            {
                if (BuildCameraBase.CameraActive)
                {
                    bool chatFocused = Chat.instance != null && Chat.instance.HasFocus();
                    bool consoleFocused = Console.IsVisible();

                    if (!chatFocused && !consoleFocused)
                    {
                        ___m_lookDir = BuildCameraBase.CameraRotation * Vector3.forward;
                        // A fixed 100-unit reach while flying, regardless of the normal value.
                        ___m_maxPlaceDistance = 100f;

                        if (__instance.m_eye != null)
                        {
                            // The eye is moved into the camera so placement starts at the camera.
                            // The LateUpdate postfix below puts its local position back.
                            __instance.m_eye.transform.position = BuildCameraBase.CameraPosition;
                            __instance.m_eye.transform.rotation = BuildCameraBase.CameraRotation;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores the player's local eye position after each frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "LateUpdate")]
        static class Player_LateUpdate_Patch
        {
            /// <summary>
            /// Runs for every Player instance but acts only while flying with a saved position.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (BuildCameraBase.CameraActive && BuildCameraBase.EyePositionSaved && __instance.m_eye != null)
                {
                    __instance.m_eye.transform.localPosition = BuildCameraBase.OriginalEyePosition;
                }
            }
        }

        /// <summary>
        /// Moves the local player's demister effect to the flying camera position.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect")]
        static class SE_DemisterCamera_Patch
        {
            /// <summary>
            /// Runs after each SE_Stats status effect update; the name check keeps it to the
            /// demister effect of the local player.
            /// </summary>
            static void Postfix(SE_Stats __instance, Character ___m_character)
            {
                if (BuildCameraBase.CameraActive && BuildCameraBase.EnableDemisterCheck.Value && __instance.name == "SE_Demister")
                {
                    if (Player.m_localPlayer != null && ___m_character == Player.m_localPlayer)
                    {
                        // GameObject.Find returns the first active object with this exact name, so
                        // only one demister object is moved.
                        GameObject activeDemister = GameObject.Find("Demister(Clone)");
                        if (activeDemister != null)
                        {
                            activeDemister.transform.position = BuildCameraBase.CameraPosition;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centers network scene loading on the camera position.
        /// The player's position is moved to the camera during the update and restored right after.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Update")]
        static class ZNetScene_Culling_Patch
        {
            /// <summary>
            /// Shared between Prefix and Postfix so the position saved before the scene update can
            /// be restored after it.
            /// </summary>
            private static Vector3 originalPlayerPos;
            private static bool positionShifted = false;

            static void Prefix()
            {
                if (BuildCameraBase.CameraActive && Player.m_localPlayer != null)
                {
                    // Temporarily move the player to the camera so objects around it are loaded
                    originalPlayerPos = Player.m_localPlayer.transform.position;
                    Player.m_localPlayer.transform.position = BuildCameraBase.CameraPosition;
                    // The flag makes Postfix restore only when this Prefix actually moved the
                    // player.
                    positionShifted = true;
                }
            }

            static void Postfix()
            {
                if (positionShifted && Player.m_localPlayer != null)
                {
                    // Restore the player's position
                    Player.m_localPlayer.transform.position = originalPlayerPos;
                    // Reset so a later update with the camera off leaves the player untouched.
                    positionShifted = false;
                }
            }
        }
    }
}
