/*
 * Builds the outfit picker with a live 3D preview, then either sends or locally saves the chosen
 * outfit. It also places party markers on the minimap, drives the FPS and ping readout, turns
 * mouse aim into walking input, and supplies grid-step rules plus material and primitive helpers.
 * The outfit flow runs from a row click to PreviewOutfit, which spawns the model on an off-screen
 * stage rendered to a texture. Apply then goes to ApplySelectedOutfit, which either sends an
 * "outfit_change" action or writes LocalPreferences. A non-null outfitActionId marks a pending
 * server request, which blocks other previews and turns Apply into a timed Retry button.
 */
using System;
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Quarador.Town {
    public sealed partial class TownPrototype : MonoBehaviour {
        void BuildOutfitWindow() {
            outfitWindow = UIRect(safe, "Outfits", new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(700,620));
            Plate(outfitWindow, Ink); Stone(outfitWindow, true);
            UIText(UIRect(outfitWindow,"Title",Vector2.up,Vector2.up,new Vector2(18,-8),new Vector2(400,28)), "CHARACTER APPEARANCE", 15).color = Trim;
            UIButton(outfitWindow,"×",Vector2.one,Vector2.one,new Vector2(-10,-8),new Vector2(32,28),CloseOutfits);
            var outfitWindowController = outfitWindow.gameObject.AddComponent<TownDesktopWindow>();
            outfitWindowController.Minimum = new Vector2(650, 580); outfitWindowController.DefaultSize = new Vector2(700, 620);
            // Centres the window in the safe area, clamped at zero so a narrow screen pins it to
            // the left or bottom edge; with a 1280-wide safe area the x is (1280-700)/2 = 290.
            outfitWindowController.DefaultPosition = new Vector2(Mathf.Max(0, (safe.rect.width - 700) / 2f), Mathf.Max(0, (safe.rect.height - 620) / 2f));
            outfitWindowController.TitleDragHeight = 38f;
            // The callback pushes suppressWorldUntil two frames ahead, and PointerWalkAxis refuses
            // to aim until Time.frameCount passes it, so a click the window consumes is not also
            // read as a walk click.
            outfitWindowController.Initialize("quarador.window.outfits.v1", () => { suppressWorldUntil = Time.frameCount + 2; });
            var previewFrame = UIRect(outfitWindow, "Preview", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // The preview takes the left 47% of the window; the 102 bottom offset leaves room for
            // the notice text and the Apply/Cancel buttons.
            previewFrame.anchorMax = new Vector2(.47f, 1); previewFrame.offsetMin = new Vector2(14, 102); previewFrame.offsetMax = new Vector2(-8, -52);
            Plate(previewFrame, new Color(.03f,.045f,.055f));
            var shownModel = UIRect(previewFrame, "Live model", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            shownModel.anchorMax = Vector2.one; shownModel.offsetMin = new Vector2(4,32); shownModel.offsetMax = new Vector2(-4,-4);
            var modelImage = UIRect(shownModel, "Preview image", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            modelImage.anchorMax = Vector2.one;
            outfitPreview = modelImage.gameObject.AddComponent<RawImage>();
            outfitPreview.raycastTarget = false;
            var fitter = modelImage.gameObject.AddComponent<AspectRatioFitter>();
            // A ratio of 0.75 matches the 384x512 render texture created in PreviewOutfit
            // (384/512), so the preview is letterboxed rather than stretched.
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent; fitter.aspectRatio = .75f;
            outfitHeading = UIText(UIRect(previewFrame,"Outfit name",Vector2.zero,Vector2.zero,new Vector2(8,2),new Vector2(260,30)), "", 14);
            outfitHeading.alignment = TextAnchor.MiddleCenter; outfitHeading.supportRichText = false;
            var listFrame = UIRect(outfitWindow,"Outfit list",new Vector2(.47f,0),Vector2.zero,Vector2.zero,Vector2.zero);
            listFrame.anchorMax=Vector2.one; listFrame.offsetMin=new Vector2(8,102); listFrame.offsetMax=new Vector2(-14,-52);
            listFrame.gameObject.AddComponent<Image>().color = new Color(.045f,.055f,.068f);
            listFrame.gameObject.AddComponent<RectMask2D>();
            // Each row uses 49 units, a 44-unit button plus a 5-unit gap, so content height is
            // entries*49; ten outfits give 490, and ScrollRect scrolls whatever exceeds the frame.
            var listContent = UIRect(listFrame,"Choices",Vector2.up,Vector2.up,Vector2.zero,new Vector2(0,Outfits.entries.Length*49));
            listContent.anchorMax=Vector2.one; listContent.pivot=new Vector2(0,1); listContent.sizeDelta=new Vector2(0,Outfits.entries.Length*49);
            var scroll = listFrame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport=listFrame; scroll.content=listContent; scroll.horizontal=false; scroll.movementType=ScrollRect.MovementType.Clamped;
            for (var i=0;i<Outfits.entries.Length;i++){ var entry=Outfits.entries[i];
                // Row i spans from -5-i*49 down to -49-i*49; the "Choice "+code name is how
                // PreviewOutfit later finds rows to highlight.
                var row = UIRect(listContent,"Choice "+entry.code,Vector2.up,Vector2.up,new Vector2(6,-5-i*49),new Vector2(0,44));
                row.anchorMax=Vector2.one; row.offsetMin=new Vector2(6,-49-i*49); row.offsetMax=new Vector2(-6,-5-i*49);
                var rowImage = row.gameObject.AddComponent<Image>(); rowImage.color=new Color(.065f,.079f,.092f);
                var button = row.gameObject.AddComponent<Button>(); button.targetGraphic=rowImage; HudButtonPalette(button,rowImage.color);
                // entry is declared inside the loop body, so each listener captures its own outfit
                // code rather than the last one.
                button.onClick.AddListener(()=>PreviewOutfit(entry.code));
                var label=UIText(row,entry.name+"   ·   "+entry.variant,14); label.alignment=TextAnchor.MiddleLeft; label.rectTransform.offsetMin=new Vector2(14,0); label.raycastTarget=false; }
            // Starts with the same text RefreshOutfitHint shows when online outfits are
            // unavailable and nothing is pending.
            outfitHint = UIText(UIRect(outfitWindow,"Appearance notice",Vector2.zero,Vector2.zero,new Vector2(20,55),new Vector2(650,38)), "Appearance only · your vocation, skills and equipment stay the same.\nSaved on this device; online outfit sharing is not connected yet.",11);
            outfitHint.color = Muted;
            outfitApply = UIButton(outfitWindow,"Apply Outfit",Vector2.right,Vector2.right,new Vector2(-18,14),new Vector2(170,34),ApplySelectedOutfit);
            UIButton(outfitWindow,"Cancel",Vector2.right,Vector2.right,new Vector2(-200,14),new Vector2(100,34),CloseOutfits);
        }
        /// <summary>
        /// While a request is pending, only the pending code may be previewed, so the Retry resend
        /// cannot be for a different outfit; an unknown code or one without a prefab leaves the
        /// preview untouched.
        /// </summary>
        void PreviewOutfit(string code){ if(outfitActionId!=null&&code!=outfitActionCode){ShowCastNotice("Confirm the pending outfit change first.",true);return;} var e=Outfits?.Find(code); if(e?.prefab==null) return; previewOutfitCode=code; outfitHeading.text=e.name+" · "+e.variant;
            // The stage, camera and texture are created once, on first preview, far from the
            // playable area so the preview camera sees only the model.
            if(!outfitStage){ outfitStage=new GameObject("Outfit preview stage"); outfitStage.transform.SetParent(transform); outfitStage.transform.position=new Vector3(1000,-1000,1000);
                var c=new GameObject("Outfit preview camera").AddComponent<Camera>(); c.transform.SetParent(outfitStage.transform,false);
                // Orthographic size 1.4 frames 2.8 units vertically around a point 1.05 above the
                // stage origin, from a raised three-quarter angle.
                c.transform.localPosition=new Vector3(3f,2.2f,4f); c.transform.LookAt(outfitStage.transform.position+Vector3.up*1.05f);
                c.orthographic=true; c.orthographicSize=1.4f; c.nearClipPlane=.1f; c.farClipPlane=15; c.clearFlags=CameraClearFlags.SolidColor;
                c.backgroundColor=new Color(.035f,.05f,.06f); outfitCamera=c; outfitTexture=new RenderTexture(384,512,24){ antiAliasing=2 }; c.targetTexture=outfitTexture; outfitPreview.texture=outfitTexture; }
            // Destroy is deferred to the end of the frame, so the old model is deactivated first
            // to keep it from rendering beside the new one.
            if(outfitPreviewModel){ outfitPreviewModel.SetActive(false); Destroy(outfitPreviewModel); }
            outfitPreviewModel=Instantiate(e.prefab,outfitStage.transform); outfitPreviewModel.transform.localPosition=Vector3.zero; outfitPreviewModel.transform.localRotation=Quaternion.Euler(0f,25f,0f); outfitPreviewModel.transform.localScale=Vector3.one;
            // Pins the animator to a standing, non-moving state; AlwaysAnimate keeps it updating
            // regardless of visibility culling.
            var previewAnimator=outfitPreviewModel.GetComponentInChildren<Animator>(); if(previewAnimator){ previewAnimator.applyRootMotion=false; previewAnimator.cullingMode=AnimatorCullingMode.AlwaysAnimate; previewAnimator.SetBool("Dead",false); previewAnimator.SetFloat("Speed",0f); }
            // Forces the most detailed LOD, since the distant orthographic camera could otherwise
            // pick a coarse mesh.
            foreach(var lod in outfitPreviewModel.GetComponentsInChildren<LODGroup>()) lod.ForceLOD(0);
            // Walks every transform in the window; only rows named "Choice " get recoloured, the
            // selected one highlighted and the rest reset to the default row colour.
            foreach(var image in outfitWindow.GetComponentsInChildren<Transform>()) if(image.name.StartsWith("Choice ")) image.GetComponent<Image>().color=image.name=="Choice "+code ? BattleRowSelected : new Color(.065f,.079f,.092f);
            outfitApply.interactable=!string.IsNullOrEmpty(OutfitOwner); }

        /// <summary>
        /// Picks one of three second lines: pending request, server-backed sharing, or device-only
        /// saving.
        /// </summary>
        void RefreshOutfitHint(){ if(outfitHint) outfitHint.text="Appearance only · your vocation, skills and equipment stay the same.\n"+(outfitActionId!=null?"Saving appearance… confirm a delayed request with Retry.":(townProfile?.outfits_available==true?"Your outfit is saved to your character and shared with nearby players.":"Saved on this device; online outfit sharing is not connected yet.")); }
        /// <summary>
        /// A pending request keeps Apply disabled for five seconds after sending, then re-enables
        /// it as "Confirm / Retry"; without an outfit owner it stays disabled.
        /// </summary>
        void TickOutfitPending(){ if(!outfitWindow||!outfitWindow.gameObject.activeSelf||!outfitApply)return; bool p=outfitActionId!=null; outfitApply.interactable=!string.IsNullOrEmpty(OutfitOwner)&&(!p||Time.realtimeSinceStartup-outfitActionSent>5f); outfitApply.GetComponentInChildren<Text>().text=p?"Confirm / Retry":"Apply Outfit"; }
        void ApplySelectedOutfit(){ if(string.IsNullOrEmpty(OutfitOwner)||Outfits?.Find(previewOutfitCode)==null)return;
            // Reusing outfitActionCode makes a retry resend the same code; owner is captured so a
            // reply arriving after the character changed is ignored.
            if(townProfile?.outfits_available==true){ var owner=OutfitOwner;var code=outfitActionCode??previewOutfitCode; outfitActionCode=code; outfitActionSent=Time.realtimeSinceStartup;
                // The previous outfitActionId is passed along with the new request; a null return
                // is treated as disconnected and clears the pending state below.
                outfitActionId=AlphaAction("outfit_change",JsonUtility.ToJson(new OutfitPayload{outfit_code=code}),(success,message)=>{
                    // Either reply clears the pending markers; success also stores the code
                    // locally and closes the window, failure shows the server message and
                    // refreshes the button.
                    if(OutfitOwner!=owner)return; outfitActionId=outfitActionCode=null; if(success){LocalPreferences.SetString(OutfitPreference,code);LocalPreferences.Save();CloseOutfits();}else{ if(outfitHint)outfitHint.text=message; TickOutfitPending(); }
                },outfitActionId); if(outfitActionId==null){outfitActionCode=null;if(outfitHint)outfitHint.text="Reconnect to save your outfit.";} else RefreshOutfitHint(); TickOutfitPending(); return;}
            // Offline path: stores the previewed code locally and refreshes own visuals at once,
            // with no server round trip.
            LocalPreferences.SetString(OutfitPreference,previewOutfitCode);LocalPreferences.Save();TickOwnOutfit();TickEquippedVisuals();ShowCastNotice("Outfit changed on this device.",false);CloseOutfits(); }

        /// <summary>
        /// Lazily yields party members shown on the given map: online, positioned, on that map, not
        /// out of floor, and not the local player; nothing while the network is not ready.
        /// </summary>
        public IEnumerable<TownPartyMember> PartyMapMembers(string map) {
            if (!networkReady || townParty?.members == null) yield break;
            foreach (var m in townParty.members) if (m != null && m.id != worldSelf && m.online && m.has_position && m.map_id == map && !m.out_of_floor) yield return m;
        }
        void RefreshPartyMap() { if (explorationGraphic) explorationGraphic.SetVerticesDirty(); TickPartyMinimap(); }

        /// <summary>
        /// Reconciles markers keyed by member id: members in range reuse or create a marker, and
        /// any marker left unseen this pass is destroyed.
        /// </summary>
        void TickPartyMinimap() {
            if (!minimapSurface) return;
            var visible = new HashSet<string>();
            var surface = minimapSurface.rect.size;
            float radius = MinimapRadius;
            foreach (var member in PartyMapMembers(currentRegion?.id)) {
                // Offset from the minimap centre cell in world x and z; minimapCell.y holds the z
                // coordinate.
                var local = new Vector2(member.x - minimapCell.x, member.z - minimapCell.y);
                if (local.magnitude > radius) continue;
                visible.Add(member.id);
                // A marker whose object was destroyed elsewhere compares false and is recreated.
                if (!partyMapMarkers.TryGetValue(member.id, out RectTransform marker) || !marker) {
                    marker = UIRect(minimapSurface, "Party member " + member.name, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(12f, 12f));
                    marker.gameObject.AddComponent<TownPartyFigure>().raycastTarget = false;
                    partyMapMarkers[member.id] = marker;
                }
                // Maps each axis from [-radius, radius] to [0, surface size]; with radius 10 and a
                // 200-wide surface, local x 5 lands at (15/20)*200 = 150.
                marker.anchoredPosition = new Vector2((local.x + radius) / (2f * radius) * surface.x, (local.y + radius) / (2f * radius) * surface.y);
                marker.GetComponent<TownPartyFigure>().color = member.dead ? new Color(0.55f, 0.6f, 0.62f) : new Color(0.4f, 0.9f, 1f);
                marker.SetAsLastSibling();
            }
            // Keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (var id in new List<string>(partyMapMarkers.Keys))
                if (!visible.Contains(id)) { if (partyMapMarkers[id]) Destroy(partyMapMarkers[id].gameObject); partyMapMarkers.Remove(id); }
        }

        /// <summary>
        /// FPS defaults to hidden and latency to shown when no preference is stored.
        /// </summary>
        void BuildPerformanceHud(RectTransform minimap) {
            showPerformanceFps = LocalPreferences.GetInt(ShowFpsPreference, 0) == 1;
            showPerformanceLatency = LocalPreferences.GetInt(ShowLatencyPreference, 1) == 1;
            performanceHud = UIRect(minimap, "Performance display", Vector2.up, Vector2.one, new Vector2(-8f, -40f), new Vector2(148f, 52f));
            var panel = performanceHud.gameObject.AddComponent<Image>();
            panel.color = new Color(0.025f, 0.04f, 0.045f, 0.82f);
            panel.raycastTarget = false;
            performanceFps = PerformanceLine("Frame rate");
            performanceLatency = PerformanceLine("Connection latency");
            RefreshPerformanceHud();
        }

        /// <summary>
        /// Both rows are created at the same slot; RefreshPerformanceHud moves the latency row
        /// below the FPS row when both show.
        /// </summary>
        Text PerformanceLine(string name) {
            var row = UIRect(performanceHud, name, Vector2.up, Vector2.up, new Vector2(0f, -4f), new Vector2(148f, 22f));
            var label = UIText(row, "", 12);
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            return label;
        }

        /// <summary>
        /// Resets the sampling window so the readout shows "Measuring…" until a fresh half-second
        /// sample completes.
        /// </summary>
        void SetPerformanceFps(bool visible) {
            showPerformanceFps = visible;
            LocalPreferences.SetInt(ShowFpsPreference, visible ? 1 : 0);
            performanceElapsed = 0d;
            performanceFrames = 0;
            performanceFpsValue = -1f;
            RefreshPerformanceHud();
        }

        void SetPerformanceLatency(bool visible) {
            showPerformanceLatency = visible;
            LocalPreferences.SetInt(ShowLatencyPreference, visible ? 1 : 0);
            RefreshPerformanceHud();
        }

        /// <summary>
        /// Unscaled time keeps the frame rate correct when Time.timeScale is changed.
        /// </summary>
        void TickPerformanceHud() {
            if (!performanceHud || (!showPerformanceFps && !showPerformanceLatency)) return;
            if (showPerformanceFps && Time.unscaledDeltaTime > 0f) {
                // A half-second sample averages VSync/frame pacing without exposing a value that
                // changes on every rendered frame (which makes a small in-game readout unreadable).
                performanceElapsed += Time.unscaledDeltaTime;
                performanceFrames++;
                if (performanceElapsed >= 0.5) {
                    // For example, 30 frames over 0.5 s give 60 FPS.
                    performanceFpsValue = (float)(performanceFrames / performanceElapsed);
                    performanceElapsed = 0d;
                    performanceFrames = 0;
                }
            }
            // Text refreshes at most four times a second, independent of the FPS sample window.
            if (Time.realtimeSinceStartupAsDouble < performanceRefreshAt) return;
            performanceRefreshAt = Time.realtimeSinceStartupAsDouble + 0.25d;
            RefreshPerformanceHud();
        }

        void RefreshPerformanceHud() {
            if (!performanceHud) return;
            performanceHud.gameObject.SetActive(showPerformanceFps || showPerformanceLatency);
            // Height is 8 plus 22 per visible row, so both rows give 52, matching the size set in
            // BuildPerformanceHud.
            performanceHud.sizeDelta = new Vector2(148f, 8f + 22f * (showPerformanceFps ? 1f : 0f) + 22f * (showPerformanceLatency ? 1f : 0f));
            performanceFps.transform.parent.gameObject.SetActive(showPerformanceFps);
            performanceLatency.transform.parent.gameObject.SetActive(showPerformanceLatency);
            ((RectTransform)performanceLatency.transform.parent).anchoredPosition = new Vector2(0f, showPerformanceFps ? -26f : -4f);
            performanceFps.text = performanceFpsValue < 0f ? "FPS   Measuring…" : "FPS   " + Mathf.RoundToInt(performanceFpsValue);
            string latencyText;
            // Offline mode shows "Offline"; while joining, reconnecting or holding a socket it
            // shows "Connecting…"; a negative or non-finite latency shows "Measuring…".
            if (!networkMode) latencyText = "Offline";
            else if (!networkReady) latencyText = joining || reconnectAt >= 0f || worldSocket != null ? "Connecting…" : "Offline";
            else if (latency < 0f || float.IsNaN(latency) || float.IsInfinity(latency)) latencyText = "Measuring…";
            else latencyText = Mathf.RoundToInt(latency) + " ms";
            performanceLatency.text = "Ping   " + latencyText;
            performanceLatency.color = networkMode && networkReady ? Paper : Muted;
        }

        /// <summary>
        /// Projects the mouse onto the ground plane y = 0 and feeds pointerWalk the offset from the
        /// player; aiming counts only with focus, a ground hit, no UI under the cursor, and the
        /// suppression frame passed.
        /// </summary>
        Vector2 PointerWalkAxis(bool allowed) {
            var mouse = Mouse.current;
            var offset = Vector2.zero;
            bool overUi = EventSystem.current && EventSystem.current.IsPointerOverGameObject();
            bool aimed = false;
            if (mouse != null && View && ownState != null) {
                var ray = View.ScreenPointToRay(mouse.position.ReadValue());
                if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float distance)) {
                    var hit = ray.GetPoint(distance);
                    offset = new Vector2(hit.x - ownState.x, hit.z - ownState.z);
                    aimed = true;
                }
            }
            return pointerWalk.Step(Time.unscaledTime,
                mouse?.leftButton.wasPressedThisFrame ?? false,
                mouse?.leftButton.isPressed ?? false,
                mouse?.leftButton.wasReleasedThisFrame ?? false,
                allowed && Application.isFocused && aimed && !overUi && Time.frameCount > suppressWorldUntil,
                offset);
        }

        /// <summary>
        /// Feeds pointerWalk one disallowed step and discards the result; if the pointer owned
        /// movement, the server is told to stop when connected and alive, and the held direction is
        /// cleared.
        /// </summary>
        void CancelPointerWalk() {
            PointerWalkAxis(false);
            if (!pointerOwnsMovement) return;
            if (networkReady && PlayerHealth > 0) SendWorld(new TownCommand { type = "stop_movement" });
            heldDirection = Vector2Int.zero;
            pointerOwnsMovement = false;
        }

        public Camera View { get; private set; }

        public bool Moving { get { return walking || route.Count>0 || RoutePlanning; } }
        /// <summary>
        /// Loads the material on every call and throws if the material, its shader or shader
        /// support is missing, so callers never receive an unusable material.
        /// </summary>
        static Material Surface()
        {
            var external = Resources.Load<Material>("TownSurface");
            if (!external || !external.shader || !external.shader.isSupported)
                throw new InvalidOperationException(
                    "TownSurface material or its supported shader is missing from the build.");
            return external;
        }

        /// <summary>
        /// Runs before the first scene loads, so a missing material fails at startup instead of at
        /// the first drawn shape.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void CheckBundledMaterial()
        {
            Surface();
            Debug.Log("TOWN MATERIAL CHECK PASSED: bundled material and supported shader available.");
        }
        /// <summary>
        /// Bounds are inclusive and fall back to -12..12 when the region or its bounds are null;
        /// Vector2Int.y stands for world z.
        /// </summary>
        public bool Walkable(Vector2Int p) {
            bool inside = p.x>=(currentRegion?.bounds?.min_x??-12) && p.x<=(currentRegion?.bounds?.max_x??12) && p.y>=(currentRegion?.bounds?.min_z??-12) && p.y<=(currentRegion?.bounds?.max_z??12);
            return inside && !blocked.Contains(p) && !MagicWallBlocked(p);
        }
        // Mobile movement is restricted to one of 22.5 degree rays from the player's feet and
        // toward the last touch. Diagonal steps on those rays always have a clear side cell, so a
        // finger at a nearby wall can slide without routing the player through a sealed corner.
        public bool CanStep(Vector2Int from, Vector2Int to) {
            Vector2Int step = to - from;
            if (step == Vector2Int.zero || Mathf.Abs(step.x) > 1 || Mathf.Abs(step.y) > 1 || !Walkable(to)) return false;
            return step.x == 0 || step.y == 0 || Walkable(from + new Vector2Int(step.x, 0)) || Walkable(from + new Vector2Int(0, step.y));
        }
        /// <summary>
        /// 0.41421356 is tan(22.5°); an axis component counts when it is at least that fraction of
        /// the other. Axis (1,0.3) gives (1,0) and (1,0.5) gives (1,1); magnitudes up to about
        /// 0.316 give zero.
        /// </summary>
        public static Vector2Int MovementDirection(Vector2 axis) {
            if (axis.sqrMagnitude <= 0.1f) return Vector2Int.zero;
            float x = Mathf.Abs(axis.x), y = Mathf.Abs(axis.y);
            return new Vector2Int(x >= y * 0.41421356f ? (axis.x > 0f ? 1 : -1) : 0,
                y >= x * 0.41421356f ? (axis.y > 0f ? 1 : -1) : 0);
        }
        /// <summary>
        /// Each call creates a new material from the bundled surface and adds it to materials.
        /// </summary>
        Material Mat(string name, Color color) {
            var m = new Material(Surface()) { name = name, color = color };
            m.SetFloat("_Glossiness", 0.12f);
            materials.Add(m);
            return m;
        }
        /// <summary>
        /// The parent falls back to environmentParent, then this object; cubes swap in the bevelled
        /// mesh, and the collider is destroyed, so shapes have no physics collision.
        /// </summary>
        GameObject Shape(string name, PrimitiveType kind, Vector3 p, Vector3 scale, Material mat, Transform parent = null) {
            var o = GameObject.CreatePrimitive(kind);
            o.name = name;
            o.transform.SetParent(parent?parent:environmentParent?environmentParent:transform,false);
            o.transform.localPosition = p;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().sharedMaterial = mat;
            if (kind == PrimitiveType.Cube) o.GetComponent<MeshFilter>().sharedMesh = BeveledCube();
            Destroy(o.GetComponent<Collider>());
            return o;
        }
    }
}
