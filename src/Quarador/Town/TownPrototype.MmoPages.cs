/*
 * Builds and fills the in-game menu windows for named pages. OpenMmo first routes some pages
 * elsewhere (merchant pages, the inventory dock, the chat dock). Otherwise it pauses movement,
 * replaces any existing window, and builds a scrim, frame, title and close button. On desktop
 * combat layouts the frame becomes a resizable window with per-page sizes. In network mode, live
 * character pages get an inventory or progression view. Every other page gets a scrolling column
 * that PopulateMmo fills through Card, Link, Slots and Setting, which append to mmoContent and
 * read townPage, so OpenMmo sets both before populating. FitCreatureAtRest separately scales a
 * creature model to a target height and returns the lift that puts its lowest point at the root.
 */
using System;
using ArMmo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;

namespace Quarador.Town
{
	public sealed partial class TownPrototype : MonoBehaviour
	{
		/// <summary>
		/// An empty code counts as no drag, the same as null.
		/// </summary>
		public bool AbilityDragActive { get { return !string.IsNullOrEmpty(dragAbilityCode); } }
		/// <summary>
		/// Null when there is no profile, no abilities array, or no ability with code
		/// "basic_attack"; otherwise the first match.
		/// </summary>
		TownAbility EquippedAttack { get { return townProfile?.abilities == null ? null : Array.Find(townProfile.abilities, (TownAbility a) => a.code == "basic_attack"); } }
		/// <summary>
		/// The early returns run in order, and they return before the page is remembered or any
		/// window is built. In network mode a merchant page wins first. On desktop combat,
		/// Inventory or Bag toggles the dock, and Chat or any "Channel: " page opens the chat dock,
		/// so "Channel: World" there never reaches the channel card.
		/// </summary>
		public void OpenMmo(string page)
		{
			HideInterfaceHint();
			if (networkMode && OpenMerchantPage(page)) return;
			if (DesktopCombat && networkMode && (page == "Inventory" || page == "Bag")) { ToggleInventoryDock(); return; }
			if (DesktopCombat && (page == "Chat" || page.StartsWith("Channel: "))) { OpenChatDock(true); return; }
			// townPage has to be set before population, because Card, Link and Setting size
			// themselves through CompactManagementPage(townPage).
			RememberInterfacePage(page); townPage = page;
			BindWorldPanel(page);
			// Runs only when the menu opens from a closed state. In network mode it sends
			// stop_movement so a held direction does not keep moving the character, and it clears
			// the route and the stick axis.
			if (!menuVisible) { if (networkMode && heldDirection != Vector2Int.zero) { SendWorld(new TownCommand{type="stop_movement"}); heldDirection=Vector2Int.zero; } menuVisible=true; menuBegan=Time.time; route.Clear(); stick.Axis=Vector2.zero; }
			// Keeps at most one window alive. Destroy takes effect later, so the old window is
			// deactivated first to drop it from the current frame.
			if (mmoModal) { mmoModal.gameObject.SetActive(false); Destroy(mmoModal.gameObject); }
			// Stretches over the whole safe area: anchors from zero to one with zero offsets.
			mmoModal = UIRect(safe, "MMO window " + page, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); mmoModal.anchorMax = Vector2.one; mmoModal.offsetMax = Vector2.zero;
			// On desktop the scrim is transparent and ignores raycasts, so clicks reach the world;
			// otherwise it dims to 72% black and blocks them.
			var scrim = mmoModal.gameObject.AddComponent<Image>(); scrim.color = DesktopCombat ? Color.clear : new Color(0,0,0,.72f); scrim.raycastTarget = !DesktopCombat;
			var window = UIRect(mmoModal, "Window", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
			// By default the window spans the middle 74% of the width and 82% of the height.
			window.anchorMin = new Vector2(.13f,.09f); window.anchorMax = new Vector2(.87f,.91f); window.offsetMin = window.offsetMax = Vector2.zero;
			// On desktop it docks to the right edge, 444 px wide (from -460 to -16), leaving 150
			// px below and 44 px above. Chat instead becomes a 330x350 box pinned at (12,14) from
			// the bottom-left.
			if (DesktopCombat) { window.anchorMin = new Vector2(1f,0f); window.anchorMax=new Vector2(1f,1f); window.offsetMin=new Vector2(-460,150); window.offsetMax=new Vector2(-16,-44); if (page == "Chat") { window.anchorMin=window.anchorMax=Vector2.zero; window.pivot=Vector2.zero; window.anchoredPosition=new Vector2(12,14); window.sizeDelta=new Vector2(330,350);} }
			Plate(window, Ink); Stone(window, false);
			// For "NPC: smith" the id "smith" follows the 5-character prefix and is looked up in
			// the current region, falling back to "Conversation". Loot with a selection uses the
			// loot's name; anything else uses InterfaceTitle.
			string title = page.StartsWith("NPC: ") ? Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(), n => n.id == page.Substring(5))?.name ?? "Conversation" : (page=="Loot" && SelectedLoot != null ? LootName(SelectedLoot) : InterfaceTitle(page));
			var titleText = UIText(UIRect(window, "Title", new Vector2(0,1), new Vector2(0,1), new Vector2(18,-12), new Vector2(270,36)), title, 22);
			// The heading font changes only when the resource loads.
			var cinzel=Resources.Load<Font>("UI/Cinzel"); if(cinzel)titleText.font=cinzel;
			UIButton(window, "×", new Vector2(1,1), new Vector2(1,1), new Vector2(-12,-12), new Vector2(32,30), CloseMmo);
			if (DesktopCombat)
			{
				// Casts the title text's parent to the bar that holds it, then stretches that bar
				// across the top. It starts 54 px in when a back button is shown (history not
				// empty), otherwise 18 px, and stops 90 px from the right for the close button.
				var titleBar=(RectTransform)titleText.transform.parent;
				titleBar.anchorMin=new Vector2(0,1); titleBar.anchorMax=new Vector2(1,1); titleBar.offsetMin=new Vector2(interfaceHistory.Count>0?54:18,-48); titleBar.offsetMax=new Vector2(-90,-8);
				titleText.fontSize=19;
				// Spellbook and "Hotkey " pages need at least 420x400; other pages need 360x320.
				var desktopWindow=window.gameObject.AddComponent<TownDesktopWindow>(); desktopWindow.Minimum=page=="Spellbook" || page.StartsWith("Hotkey ")?new Vector2(420,400):new Vector2(360,320);
				desktopWindow.DefaultSize=page=="Map"?new Vector2(760,650):page.StartsWith("NPC: ")?new Vector2(540,620):page=="Chat"?new Vector2(380,350):page=="Spellbook" || page.StartsWith("Hotkey ")?new Vector2(540,600):new Vector2(460,560);
				if (interfaceHistory.Count > 0) UIButton(window, "‹", Vector2.up, Vector2.up, new Vector2(12,-12), new Vector2(32,30), BackInterface);
				// Compact pages override the sizes set just above and shrink the title, so this
				// must stay after the general sizing.
				if (CompactManagementPage(page)) { desktopWindow.Minimum=page=="Loot"?new Vector2(264,230):new Vector2(320,300); desktopWindow.DefaultSize=page=="Loot"?new Vector2(300,300):page=="Skills"?new Vector2(350,460):page=="Journal"?new Vector2(410,480):new Vector2(380,460); titleText.fontSize=16; }
				// Each page gets its own key, with an extra "compact.v2." segment for compact
				// pages. The callback sets suppressWorldUntil two frames past the current frame
				// count.
				desktopWindow.Initialize("quarador.window.panel." + (CompactManagementPage(page)?"compact.v2.":"") + page, () => suppressWorldUntil=Time.frameCount+2);
			}
			if (networkMode && (page == "Inventory" || page == "Bag" || page == "Equipment" || page == "Unclaimed" || page == "Skills"))
			{
				// The live view fills the window except the top 62 px, which belong to the title
				// bar.
				var liveContent=UIRect(window, "Live character view", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); liveContent.anchorMax=Vector2.one; liveContent.offsetMax=new Vector2(0,-62);
				// Skills returns here, so PopulateMmo's Skills branch is reached only outside
				// network mode.
				if (page == "Skills") { var progression=new GameObject("Progression", typeof(RectTransform)).AddComponent<ProgressionView>(); progression.Initialize(liveContent); progression.GetComponent<RectTransform>().offsetMin=new Vector2(14,14); progression.Open("Skills", false); return; }
				// Equipment reuses InventoryView with EquipmentOnly set; ConfigureEquipment is
				// called after Initialize.
				var inventory=new GameObject("Inventory", typeof(RectTransform)).AddComponent<InventoryView>(); inventory.EquipmentOnly=page=="Equipment"; inventory.Initialize(liveContent); if(inventory.EquipmentOnly)inventory.ConfigureEquipment(); inventory.GetComponent<RectTransform>().offsetMin=new Vector2(14,14);
				// Reports success when AlphaAction returns a non-null request. The completion
				// callback checks that the view still exists, because the window can be replaced
				// before the reply arrives.
				inventory.ContainerAction=(operation, payload, actionId) => AlphaAction(operation, payload, (success, message) => { if (inventory) inventory.CompleteContainerAction(actionId, success, message); }, actionId) != null;
				inventory.Open(page); return;
			}
			UIText(UIRect(window, "Preview status", new Vector2(0,1), new Vector2(0,1), new Vector2(16,-48), new Vector2(380,22)), networkMode ? InterfaceSubtitle(page) : "INTERFACE PREVIEW · Sample items are not owned · Town trial paused", 11).color=Muted;
			// The top 76 px (compact) or 84 px stay clear for the title and subtitle.
			var viewport = UIRect(window, "Scroll viewport", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); viewport.anchorMax=Vector2.one; viewport.offsetMin=new Vector2(14,16); viewport.offsetMax=new Vector2(-14,CompactManagementPage(page)?-76:-84);
			viewport.gameObject.AddComponent<Image>().color=new Color(.027f,.032f,.042f,1); viewport.gameObject.AddComponent<RectMask2D>(); var scroller=viewport.gameObject.AddComponent<ScrollRect>(); scroller.horizontal=false; scroller.movementType=ScrollRect.MovementType.Clamped; scroller.viewport=viewport;
			// Content is pinned to the top and stretches horizontally. The layout group sets child
			// heights and the size fitter grows content to its preferred height, which gives the
			// scroll rect something to scroll.
			mmoContent=UIRect(viewport, "Content", new Vector2(0,1), new Vector2(0,1), Vector2.zero, Vector2.zero); mmoContent.anchorMax=new Vector2(1,1); var layout=mmoContent.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing=CompactManagementPage(page)?6:10; layout.padding=CompactManagementPage(page)?new RectOffset(6,6,6,6):new RectOffset(12,12,12,12); layout.childControlHeight=true; layout.childForceExpandHeight=false; mmoContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
			// Forcing a canvas update after population computes the content height, so the scroll
			// position set next applies to real sizes rather than an empty rect.
			scroller.content=mmoContent; interfaceScroller=scroller; InventoryWidgets.AddScrollbar(scroller, viewport); PopulateMmo(page); Canvas.ForceUpdateCanvases();
			// Restores the page's saved scroll position; 1 means the top.
			scroller.verticalNormalizedPosition=interfaceScroll.TryGetValue(page, out float savedScrollPosition)?savedScrollPosition:1f;
		}
		/// <summary>
		/// Appends a dark panel to mmoContent, with the title above the body and the title skipped
		/// when null or empty. Padding, height and font sizes shrink on compact pages, and quest
		/// reading uses larger body text with wider line spacing.
		/// </summary>
		void Card(string title, string description)
		{
			var card=new GameObject(title, typeof(RectTransform),typeof(LayoutElement),typeof(VerticalLayoutGroup)).GetComponent<RectTransform>(); card.SetParent(mmoContent,false); card.GetComponent<LayoutElement>().minHeight=CompactManagementPage(townPage)?40:66; var vertical=card.GetComponent<VerticalLayoutGroup>(); vertical.padding=CompactManagementPage(townPage)?new RectOffset(10,10,8,8):new RectOffset(14,14,12,12); vertical.spacing=CompactManagementPage(townPage)?4:7; vertical.childControlWidth=vertical.childControlHeight=true; vertical.childForceExpandHeight=false; card.gameObject.AddComponent<Image>().color=new Color(.055f,.065f,.079f);
			if (!string.IsNullOrEmpty(title)) { var titleText=UIText(card, title, QuestReadingSurface ? 15 : 14); titleText.fontStyle=FontStyle.Bold; titleText.color=Paper; }
			var body=UIText(card, description, QuestReadingSurface ? 14 : (CompactManagementPage(townPage)?12:13)); body.color=QuestReadingSurface ? new Color(.76f,.80f,.81f) : new Color(.65f,.70f,.73f); body.alignment=TextAnchor.UpperLeft; if (QuestReadingSurface) body.lineSpacing=1.12f;
		}
		/// <summary>
		/// The button reopens OpenMmo with the target page, which rebuilds the whole window.
		/// </summary>
		void Link(string text, string page)
		{ UIButton(mmoContent, text, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0,48), () => OpenMmo(page)).gameObject.AddComponent<LayoutElement>().preferredHeight=CompactManagementPage(townPage)?32:48; }
		/// <summary>
		/// Lays slots six per row. Gear has 10 slots, so CeilToInt(10/6f) = 2 rows of 6 and 4. The
		/// bag has 24 slots, giving 4 full rows.
		/// </summary>
		void Slots(bool gear)
		{
			string[] gearNames={"Head","Neck","Armor","Main hand","Off hand","Legs","Boots","Ring","Belt","Backpack"}, gearIcons={"L036","art_holy_symbol","L032","training_sword","wooden_shield","L034","L035","copper_band","","art_loot_sack"};
			string[] bagNames={"Iron sword","Health potion","Mana potion","Wooden shield","Leather boots","Apprentice staff"}, bagIcons={"training_sword","healing_potion","art_mana_potion","wooden_shield","L035","apprentice_staff"};
			int total = gear ? 10 : 24; int rows = Mathf.CeilToInt(total/6f);
			for (int row=0; row<rows; row++)
			{
				var strip=new GameObject("Slot row", typeof(RectTransform),typeof(LayoutElement),typeof(HorizontalLayoutGroup)).GetComponent<RectTransform>(); strip.SetParent(mmoContent,false); strip.GetComponent<LayoutElement>().preferredHeight=102; var horizontal=strip.GetComponent<HorizontalLayoutGroup>(); horizontal.spacing=8; horizontal.childControlWidth=true; horizontal.childForceExpandWidth=true;
				for (int column=0; column<6 && row*6+column<total; column++)
				{
					// Indexes past the name list become "Empty". For example, bag index 6 is
					// "Empty" and opens "Item: Empty".
					int index=row*6+column; string name=index < (gear ? gearNames.Length : bagNames.Length) ? (gear ? gearNames : bagNames)[index] : "Empty";
					// The lambda captures name, which is declared inside the loop body, so each
					// button opens its own item.
					var button=UIButton(strip, "", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(100,102), () => OpenMmo("Item: "+name)); button.gameObject.AddComponent<LayoutElement>().preferredWidth=100;
					string[] icons=gear ? gearIcons : bagIcons;
					// An icon is added only where the index falls inside the icon array.
					if (index < icons.Length) AddIcon(button.transform, icons[index], new Vector2(52,52));
					UIText(button.transform, name, 12).alignment=TextAnchor.LowerCenter;
				}
			}
		}
		/// <summary>
		/// Dispatch order: the guide, interface and binding populators first, then the network-only
		/// populators, each returning true when it handled the page. After that come the built-in
		/// pages, then a switch whose default card covers any unknown page.
		/// </summary>
		void PopulateMmo(string page)
		{
			var character=OnlineSession.Character;
			if (PopulateStarterGuide(page)) return; if (PopulateInterfaceExperience(page)) return; if (PopulateBindings(page)) return;
			if (networkMode && (PopulateAlphaWindows(page)||PopulatePartyActionPage(page)||PopulateWorldObjectPage(page)||PopulateAdventure(page)||PopulateSocial(page))) return;
			// Loot in network mode gets the live loot list; otherwise it falls through to the
			// switch text.
			if (networkMode && page=="Loot") { PopulateLoot(); return; }
			if (page=="Bag" || page=="Equipment")
			{
				Card(page=="Bag" ? "BACKPACK · EXAMPLE 6 / 24 SLOTS" : "EQUIPMENT · SLOT PREVIEW", "Gold: " + (character!=null ? character.gold.ToString() : "—") + " (account snapshot). Item layout below is illustrative.");
				Slots(page=="Equipment"); Link(page=="Bag" ? "View equipment" : "View backpack", page=="Bag" ? "Equipment" : "Bag"); Link("Capacity, item details & overflow", "Containers"); return;
			}
			// Strips the 6-character "Item: " prefix to get the card title.
			if (page.StartsWith("Item: ")) { Card(page.Substring(6), "Preview item. Rarity, weight, required skill, attack/defense and comparison belong here."); Card("ITEM ACTIONS", "Equip / use / move / split stack / lock / discard: not connected in this preview."); Link("Back to backpack","Bag"); return; }
			if (page=="Skills")
			{
				Card("CHARACTER", character!=null ? $"{character.name} · {character.@class} · Level {character.level} · {character.xp} total XP (account snapshot)" : "Sign in to load character information.");
				Card("LEVEL & SKILL PROGRESS", "Preview: XP to next level, health, mana, capacity, attack and defense breakdown.");
				foreach (string s in new[]{"Weapon mastery","Defense / shielding","Magic proficiency","Distance fighting"}) Card(s, "Rank —   Practice — / —   Next bonus —   Not loaded in this preview."); Link("Spellbook & action bindings","Spellbook");return; }
			if (page=="Spellbook")
			{ Card("CLASS ABILITIES", "Learned spells, cooldowns, resource costs, descriptions and action-bar assignments.");
				// Each spell shows its name, or its code when the name is null.
				if (OnlineSession.Spells.Length != 0) foreach(var ability in OnlineSession.Spells)Card(ability.name ?? ability.code, $"Account ability · cost {ability.mana_cost}. Not usable in town combat yet."); else Card("ABILITY CATALOG","No account abilities loaded. No sample spells have been granted."); return; }
			if (page=="Journal") { Card("QUEST JOURNAL","Active / completed quests, objective tracking, dialogue history and reward previews."); Card("EXAMPLE: THE MISSING CARAVAN","Illustrative adventure: visit the inn, investigate the trail, find the missing cargo. Not accepted or implemented."); Link("Bestiary & discoveries","Bestiary"); Link("Town map","Map"); return; }
			if (page=="Social") { Link("Friends / VIP list","Friends"); Link("Party & invitations","Party"); Link("Guild & roster","Guild"); Link("Trade with player","Trade"); Card("SOCIAL SERVICES","No players, invitations, guild memberships or online presence are fabricated."); return; }
			if (page=="Account")
			{
				// The button label reflects logoutWaiting when the page is built and does not
				// refresh until the page is rebuilt.
				Card("ACCOUNT", character!=null ? $"{character.name} · {character.@class} · Level {character.level}" : "No active character"); Card("CHARACTER SESSIONS", "Use a different character on each device. Opening the same character replaces its previous world connection."); Setting(logoutWaiting ? "Saving character…" : "Return to character selection", RequestLogout); AlphaRetryControl(); return;
			}
			if (page=="Credits") { Card("TERRAIN ART", "Stylized Grass & Dirt by Rowan Vale — https://rowanvale.example/ftpgrass-dirt — CC-BY; resized for Quarador."); Card("WORLD MATERIALS", "Stone, paving, timber, roofing and bark by ambientCG / Mira Holt — CC0. Sources preserved in the art manifest."); Card("UI TYPOGRAPHY", "Source Sans 3 by Adobe — SIL Open Font License. Cinzel heading font retained."); Card("QUARADOR MATERIAL TREATMENT", "Terrain uses runtime tinting, blending and normal-strength adjustments. Original source artwork is preserved."); return; }
			// The large map reuses the townMap texture and ignores raycasts.
			if (page=="Map")
			{ Card("LANTERN TOWN · GROUND FLOOR", "North is up. The live minimap shows you in teal and the goblin in red. Other regions and floor switching are planned."); var mapView=UIRect(mmoContent, "Large town map", Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(320,320)); mapView.gameObject.AddComponent<LayoutElement>().preferredHeight=320; var map=mapView.gameObject.AddComponent<RawImage>(); map.texture=townMap; map.raycastTarget=false; return; }
			if (page=="Chat")
			{ foreach(string channel in new[]{"Local","World","Trade channel","Party channel","Private messages","Combat log"})Link(channel,"Channel: "+channel); Card("MESSAGING NOT CONNECTED","Channel layout only. No messages are transmitted; no simulated player conversation."); return; }
			// Strips the 9-character "Channel: " prefix.
			if (page.StartsWith("Channel: ")) { Card(page.Substring(9),"No messages. Message composition, mute/report and history will connect to chat services later."); Link("Back to channels","Chat"); return; }
			// Reached by pages no earlier branch handled; the card title is the page name in upper
			// case.
			string body; switch(page)
			{
				case "Combat controls": body="Attack / balanced / defensive stances, stand / chase, target cycling and PvP protection. Preview only; these do not change combat yet."; break;
				case "Loot": body="Click a nearby body to inspect its remaining items."; break;
				case "Mailbox": body="Inbox, attachments, sender, expiry and claim confirmation. No mail service connected."; break;
				case "Account": body="Character selection, remembered sign-in, session expiry and sign-out are available through the existing title/account flow. This preview performs no account changes."; break;
				case "Friends": body="VIP list, online status, add/remove friend, private message, block/report. Not connected."; break;
				case "Party": body="Leader, member health/resources, roles, invite/leave, shared experience. Not connected."; break;
				case "Guild": body="Guild identity, roster, ranks, announcements and invitations. Not connected."; break;
				case "Trade": body="Two-sided offer, item inspection, gold, ready/confirm and cancellation. No transfer is possible here."; break;
				case "Depot": body="Personal storage, inbox and withdrawals. No storage actions are connected."; break;
				case "Market": body="Browse items, buy/sell offers, prices and transaction history. No purchases are possible."; break;
				case "NPC dialogue": body="Portrait, dialogue choices, quest offers and merchant buy/sell panels. No NPC interaction yet."; break;
				case "Bestiary": body="Goblin Scout: species entry, habitat, discoveries, resistances and drops. Town kills are not recorded."; break;
				case "Containers": body="Nested backpacks, stack counts, sorting, capacity/weight, overflow rewards and item tooltips. Preview only."; break;
				case "Consumables": body="Health and mana potion slots, stack count, use feedback and cooldown. Town item use is not connected."; break;
				default: body="Move with the pad or tap the ground. Tap a goblin to target. Step away from its wind-up. Recover after defeat. Menus pause this local town trial; future online combat will not pause."; break;
			} Card(page.ToUpperInvariant(), body);
		}
		/// <summary>
		/// Works like Link but runs any action, with a 50 px height (32 px on compact pages).
		/// </summary>
		void Setting(string text, Action action) { UIButton(mmoContent, text, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0,50), action).gameObject.AddComponent<LayoutElement>().preferredHeight=CompactManagementPage(townPage)?32:50; }
		/// <summary>
		/// Resets the animator to a non-dead, zero-speed pose, then measures the world bounds of
		/// enabled renderers. It scales the root by height / bounds height and returns how far to
		/// raise the root. Example: bounds 2 tall with the lowest point 0.4 below the root and
		/// height 1 give k = 0.5, so it returns -(-0.4)*0.5 = 0.2. It returns 0 when no renderer is
		/// enabled or the bounds are under 0.01 tall.
		/// </summary>
		float FitCreatureAtRest(Transform root, float height)
		{
			// Rebind followed by Update(0) applies the rest pose immediately, so the measurement
			// sees that pose rather than the previous one.
			var animator=root.GetComponentInChildren<Animator>(); if (animator) { animator.Rebind(); animator.SetBool("Dead",false); animator.SetFloat("Speed",0); animator.Update(0); }
			Bounds bounds=new Bounds(); bool first=true;
			// Skinned meshes are baked to measure their current posed vertices in world space;
			// each baked mesh is destroyed after use. Other renderers contribute their renderer
			// bounds, and the first point or bounds seeds the box.
			foreach (var renderer in root.GetComponentsInChildren<Renderer>()) if (renderer.enabled) { if (renderer is SkinnedMeshRenderer skinned) { var baked=new Mesh(); skinned.BakeMesh(baked,false); foreach (var vertex in baked.vertices) { var point=skinned.transform.TransformPoint(vertex); if(first){bounds=new Bounds(point,Vector3.zero);first=false;} else bounds.Encapsulate(point); } Destroy(baked); } else if (first){bounds=renderer.bounds;first=false;} else bounds.Encapsulate(renderer.bounds); }
			if (first || bounds.size.y < .01f) return 0f; float baseY=root.position.y; float k=height/bounds.size.y; root.localScale*=k; return -(bounds.min.y-baseY)*k;
		}
	}
}
