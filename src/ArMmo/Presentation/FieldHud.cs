/*
 * A heads-up display for spell combat, plus a local preview that drives it. FieldHud only shows
 * state and turns button taps into UnityEvents; callers push vitals, actions and target through
 * its setters, and the vitals and action setters end in RefreshControls so button availability
 * follows the latest numbers. PresentationDemo subscribes to those events in Start, pushes a
 * simulated fight every frame and answers casts with a timed projectile coroutine.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo.Presentation
{
    public sealed class FieldHud:MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onFire=new UnityEngine.Events.UnityEvent(),onFrost=new UnityEngine.Events.UnityEvent(),onPotion=new UnityEngine.Events.UnityEvent(),onCamp=new UnityEngine.Events.UnityEvent();
        public RectTransform safeArea,healthFill,healthLag,manaFill,targetFill;
        public Text healthText,manaText,identityText,goldText,targetText,statusText,castText;
        public Text[] slotStatus;
        public Button[] slots;
        public Image[] slotBackgrounds;
        public Button castButton,campButton;
        public RuneGraphic hurtBorder;
        /// <summary>
        /// Fractions run 0..1: health and mana are the targets, the shown values animate toward
        /// them, and lag is the delayed damage bar. currentMana keeps the raw amount for spell-cost
        /// checks.
        /// </summary>
        float health=1,mana=1,lag=1,shownHealth=1,shownMana=1,hurt,lagWait,currentMana=60,cooldown;
        bool combatEnabled=true,frostKnown;
        int potions=2,selected;
        Rect previousSafe;
        Vector2Int previousScreen;
        public int SelectedSpell=>selected;
        void Awake(){
            slots[0].onClick.AddListener(()=>Select(0));
            slots[1].onClick.AddListener(()=>Select(1));
            slots[2].onClick.AddListener(()=>onPotion.Invoke());
            campButton.onClick.AddListener(()=>onCamp.Invoke());
            castButton.onClick.AddListener(()=>{if(selected==0)onFire.Invoke();else onFrost.Invoke();});
            ApplySafeArea();
            RefreshControls();
        }
        /// <summary>
        /// Uses unscaled time, so the bars still animate when Time.timeScale is zero. Bars move 2
        /// fractions per second. After a hit, the lag bar waits 0.35 s and then drains at 0.45 per
        /// second, and it is never drawn below the front bar. The hurt border fades out in about
        /// 0.67 s.
        /// </summary>
        void Update(){if(previousSafe!=Screen.safeArea||previousScreen!=new Vector2Int(Screen.width,Screen.height))ApplySafeArea();shownHealth=Mathf.MoveTowards(shownHealth,health,Time.unscaledDeltaTime*2);shownMana=Mathf.MoveTowards(shownMana,mana,Time.unscaledDeltaTime*2);lagWait-=Time.unscaledDeltaTime;if(lagWait<=0)lag=Mathf.MoveTowards(lag,health,Time.unscaledDeltaTime*.45f);Fill(healthFill,shownHealth);Fill(healthLag,Mathf.Max(shownHealth,lag));Fill(manaFill,shownMana);hurt=Mathf.MoveTowards(hurt,0,Time.unscaledDeltaTime*1.5f);hurtBorder.color=new Color(1,.15f,.1f,hurt*.75f);}
        /// <summary>
        /// Converts the safe area from pixels to normalized anchors, so xMin 132 on a 2436-wide
        /// screen gives 0.054. A zero-size screen is skipped to avoid dividing by zero.
        /// </summary>
        public void ApplySafeArea(){if(Screen.width<=0||Screen.height<=0)return;previousSafe=Screen.safeArea;previousScreen=new Vector2Int(Screen.width,Screen.height);safeArea.anchorMin=new Vector2(previousSafe.xMin/Screen.width,previousSafe.yMin/Screen.height);safeArea.anchorMax=new Vector2(previousSafe.xMax/Screen.width,previousSafe.yMax/Screen.height);safeArea.offsetMin=safeArea.offsetMax=Vector2.zero;}
        /// <summary>
        /// Only a drop in the health fraction restarts the lag delay and the hurt flash. Mana text
        /// is floored, so 14.9 mana reads 14, which matches a disabled 15-mana cast. immediate
        /// snaps every animation to the new values.
        /// </summary>
        public void SetVitals(float hp,float maxHp,float mp,float maxMp,bool immediate=false){var p=maxHp>0?Mathf.Clamp01(hp/maxHp):0;if(p<health){lagWait=.35f;hurt=1;}health=p;mana=maxMp>0?Mathf.Clamp01(mp/maxMp):0;currentMana=Mathf.Max(0,mp);healthText.text=$"{Mathf.Clamp(hp,0,Mathf.Max(0,maxHp)):0} / {Mathf.Max(0,maxHp):0}";manaText.text=$"{Mathf.Floor(Mathf.Clamp(mp,0,Mathf.Max(0,maxMp))):0} / {Mathf.Max(0,maxMp):0}";if(immediate){shownHealth=lag=health;shownMana=mana;hurt=0;Fill(healthFill,health);Fill(healthLag,health);Fill(manaFill,mana);}RefreshControls();}
        public void SetIdentity(string player,int level,int gold){identityText.text=$"{player.ToUpperInvariant()}   /   LV {level}";goldText.text=$"{gold} G";}
        /// <summary>
        /// An empty name hides the target panel, which is the text's parent.
        /// </summary>
        public void SetTarget(string name,float hp,float maximum){targetText.text=$"{name.ToUpperInvariant()}   {Mathf.Max(0,hp):0}/{Mathf.Max(0,maximum):0}";Fill(targetFill,maximum>0?hp/maximum:0);targetText.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(name));}
        public void SetStatus(string text){statusText.text=text;}
        public void SetActions(bool enabled,bool learnedFrost,int potionCount,float cooldownRemaining){combatEnabled=enabled;frostKnown=learnedFrost;potions=Mathf.Max(0,potionCount);cooldown=Mathf.Max(0,cooldownRemaining);if(!frostKnown)selected=0;RefreshControls();}
        public void Select(int spell){if(spell==1&&!frostKnown)return;selected=Mathf.Clamp(spell,0,1);RefreshControls();}
        /// <summary>
        /// Returns early unless exactly three slots are wired. The potion slot needs a potion and
        /// less than full health. The cast text shows the first reason that blocks casting:
        /// disabled combat, then cooldown, then mana, with costs of 15 and 20.
        /// </summary>
        void RefreshControls(){if(slots==null||slots.Length!=3)return;slots[0].interactable=combatEnabled;slots[1].interactable=combatEnabled&&frostKnown;slots[2].interactable=combatEnabled&&potions>0&&health<1;slotStatus[0].text="15 MANA";slotStatus[1].text=frostKnown?"20 MANA":"NOT LEARNED";slotStatus[2].text=$"{potions} LEFT";for(int index=0;index<3;index++)slotBackgrounds[index].color=index==selected?new Color(.20f,.20f,.17f,.98f):new Color(.055f,.083f,.11f,.96f);float required=selected==0?15:20;castButton.interactable=combatEnabled&&cooldown<=0&&currentMana>=required;castText.text=!combatEnabled?"CASTING UNAVAILABLE":cooldown>0?$"READY IN {cooldown:0.0}s":currentMana<required?"NOT ENOUGH MANA":selected==0?"CAST FIREBOLT":"CAST FROST SHARD";}
        /// <summary>
        /// The clamped value becomes the right anchor, so 0.82 spans 82% of the parent. At 0 the
        /// object is deactivated.
        /// </summary>
        public static void Fill(RectTransform rect,float value){value=Mathf.Clamp01(value);rect.gameObject.SetActive(value>0);rect.anchorMax=new Vector2(value,1);}
    }
    public sealed class PresentationDemo:MonoBehaviour
    {
        public FieldHud hud;
        public Camera view;
        public Transform target;
        public GameObject fire,frost,fireImpact,frostImpact,healing;
        float hp=82,mana=60,enemyHealth=120,ready;
        int potions=2;
        bool casting;
        public float PreviewHealth=>hp;
        public float PreviewMana=>mana;
        public float PreviewEnemyHealth=>enemyHealth;
        public int PreviewPotions=>potions;
        void Start()
        {
            // Adds an EventSystem with the Input System UI module when none exists, so the HUD
            // buttons get input.
            if(!UnityEngine.EventSystems.EventSystem.current)
                new GameObject("Preview UI events",typeof(UnityEngine.EventSystems.EventSystem),typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule)).GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();
            hud.onFire.AddListener(()=>Cast(false));hud.onFrost.AddListener(()=>Cast(true));hud.onPotion.AddListener(Heal);hud.onCamp.AddListener(ResetPreview);
            hud.SetIdentity("Wayfarer",1,28);hud.SetVitals(hp,100,mana,60,true);hud.SetStatus("PREVIEW  /  select a spell and tap Cast");
        }
        void Update()
        {
            // Mana regenerates 5 per second up to 60, so an empty pool refills in 12 s.
            mana=Mathf.Min(60,mana+Time.deltaTime*5);hud.SetVitals(hp,100,mana,60);
            // Actions stay disabled while a spell is in flight or the enemy is dead. The cooldown
            // is derived from the ready timestamp.
            hud.SetActions(!casting&&enemyHealth>0,true,potions,Mathf.Max(0,ready-Time.time));
            hud.SetTarget("Grave Ghoul",enemyHealth,120);
        }
        void Cast(bool ice)
        {
            float needed=ice?20:15;
            // Repeats the HUD's checks, because the events can be invoked whatever the button
            // state.
            if(casting||mana<needed||Time.time<ready||enemyHealth<=0)return;
            mana-=needed;ready=Time.time+.8f;
            StartCoroutine(Travel(ice));
        }
        IEnumerator Travel(bool ice)
        {
            casting=true;SpellEffect fx=Instantiate(ice?frost:fire).GetComponent<SpellEffect>();
            // Starts half a unit ahead of the camera and slightly to its right, and ends one unit
            // above the target's origin.
            Vector3 start=view.transform.position+view.transform.forward*.5f+view.transform.right*.15f,end=target.position+Vector3.up;
            for(float t=0;t<1;){t+=Time.deltaTime/.5f;fx.SetTravel(start,end,t);yield return null;}
            Destroy(fx.gameObject);Instantiate(ice?frostImpact:fireImpact,end,Quaternion.identity);
            // Firebolt deals 25 and frost deals 40, so the 120-health enemy needs five firebolts
            // or three shards. The simulated backlash costs 8 health but never drops the player
            // below 1.
            enemyHealth=Mathf.Max(0,enemyHealth-(ice?40:25));hp=Mathf.Max(1,hp-8);casting=false;
            hud.SetStatus(enemyHealth<=0?"PREVIEW COMPLETE  /  Camp resets":"Spell impact  /  simulated 8 damage received");
            var animator=target.GetComponentInChildren<Animator>();if(enemyHealth<=0)animator.SetBool("Dead",true);else animator.SetTrigger("Hit");
        }
        void Heal()
        {
            if(potions<=0||hp>=100)return;
            potions--;hp=Mathf.Min(100,hp+45);Instantiate(healing,target.position,Quaternion.identity);
            hud.SetStatus("Potion preview  /  +45 health");
        }
        void ResetPreview()
        {
            StopAllCoroutines();
            foreach(var fx in FindObjectsByType<SpellEffect>(FindObjectsSortMode.None))Destroy(fx.gameObject);
            casting=false;hp=82;mana=60;enemyHealth=120;potions=2;ready=0;
            // Rebind and Update(0) return the animator to its default pose, which clears Dead.
            var animator=target.GetComponentInChildren<Animator>();animator.Rebind();animator.Update(0);
            hud.SetStatus("PREVIEW RESET");hud.SetVitals(hp,100,mana,60,true);
        }
    }
}
