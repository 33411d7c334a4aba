/*
 * Builds the whole title screen in code and hands the player from it into the world scene. Awake
 * creates a camera, an overlay canvas, input, the background, logo, action panel, settings panel,
 * account view, loading view and a full-screen fade veil. Start fades the veil out and only then
 * sets Ready. Update re-runs the layout every frame, so safe-area and aspect changes are followed.
 * The account callback and an active session both lead to EnterWorld, which loads the scene
 * asynchronously, holds activation until loading reaches 90%, fades back in and then activates;
 * failures go to LoadError, which re-enables the buttons and shows Retry.
 */
using System.Collections;
using Quarador.Local;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>Branded Play entrance: transparent logo, full background, safe-area layout, saved settings and deliberate scene handoff.</summary>
    public sealed class QuaradorOpening : MonoBehaviour
    {
        /// <summary>
        /// Preference keys shared by Awake, the toggles and RefreshSettings; when unset, sound
        /// defaults to 1 (on) and reduced motion to 0 (off).
        /// </summary>
        public const string SoundKey = "quarador.settings.sound";
        public const string MotionKey = "quarador.settings.reducedMotion";
        /// <summary>
        /// Passed to CanStreamedLevelBeLoaded and LoadSceneAsync; if the scene is not in the build,
        /// EnterWorld reports an error instead of loading.
        /// </summary>
        public string worldScene = "Town";

        Canvas canvas;
        RectTransform safe, logo, actions, settings, settingsShade;
        CanvasGroup veil;
        Image loadingFill;
        Text feedback, soundLabel, motionLabel;
        Button enter, settingsButton, retry;
        RawImage background;
        Font heading;
        /// <summary>
        /// True from the start of EnterWorld until LoadError; while set, ShowSettings, OpenOnline,
        /// Enter and EnterOnline all return early. A successful load never clears it, since the
        /// Single-mode load replaces this scene.
        /// </summary>
        bool entering;
        QuaradorAccount account;
        QuaradorLoadingView loadingView;
        /// <summary>
        /// Set only at the end of Start, after the fade-in; OpenOnline, Enter and EnterOnline do
        /// nothing before then.
        /// </summary>
        public bool Ready { get; private set; }
        public bool HasError { get; private set; }
        bool ReducedMotion => LocalPreferences.GetInt(MotionKey, 0) == 1;

        void Awake()
        {
            // Applies the saved sound choice before anything plays; an unset key counts as on.
            AudioListener.volume = LocalPreferences.GetInt(SoundKey, 1) == 1 ? 1f : 0f;
            heading = Resources.Load<Font>("UI/Cinzel");
            // The culling mask of 0 means this camera draws no objects and only clears to a dark
            // colour behind the overlay canvas.
            var cameraObject = new GameObject("Opening camera"); var opening=cameraObject.AddComponent<Camera>(); cameraObject.transform.SetParent(transform);
            opening.clearFlags = CameraClearFlags.SolidColor; opening.backgroundColor = new Color(.035f,.04f,.045f); opening.cullingMask = 0;
            var rootObject=new GameObject("Branded entrance", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            rootObject.transform.SetParent(transform,false); canvas=rootObject.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay;
            // Scaling weighs width and height equally, against a portrait reference on mobile and
            // a landscape one elsewhere.
            var scaler=rootObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=Application.isMobilePlatform?new Vector2(420,900):new Vector2(1280,720); scaler.matchWidthOrHeight=.5f;
            var inputObject=new GameObject("Opening input", typeof(EventSystem), typeof(InputSystemUIInputModule)); inputObject.transform.SetParent(transform);
            inputObject.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();
            var backgroundObject=new GameObject("Ruined Gate background", typeof(RectTransform), typeof(RawImage)); backgroundObject.transform.SetParent(rootObject.transform,false);
            background=backgroundObject.GetComponent<RawImage>();
            background.texture=Resources.Load<Texture2D>("Brand/quarador-splash-portrait-v1"); Stretch(background.rectTransform);
            safe=Rect(rootObject.transform,"Safe area"); Stretch(safe);
            logo=Rect(safe,"Separate transparent brand logo"); var image=logo.gameObject.AddComponent<Image>(); image.sprite=Resources.Load<Sprite>("Brand/quarador-logo-transparent-v1"); image.preserveAspect=true; image.raycastTarget=false;
            actions=Rect(safe,"Title actions"); actions.gameObject.AddComponent<Image>().color=Color.clear; FantasyFrame.Attach(actions,FantasyFrame.Style.Panel);
            var region=Label(actions,QuaradorAccount.IsolatedTestMode?"ISOLATED TEST SERVER":"US REGION 1",12,true); Place(region.rectTransform,Vector2.up,Vector2.one,new Vector2(16,-34),new Vector2(-16,-12)); region.color=new Color(.8f,.69f,.46f);
            enter=Button(actions,"Enter Quarador",new Vector2(18,115),new Vector2(-18,167),OpenOnline); enter.GetComponentInChildren<FantasyFrame>().style=FantasyFrame.Style.Primary;
            settingsButton=Button(actions,"Settings",new Vector2(18,59),new Vector2(-18,105),()=>ShowSettings(true));
            var intent=Label(actions,QuaradorAccount.IsolatedTestMode?QuaradorAccount.ServerIdentity+"\nSeparate test world · sign in with a test account." : "Your adventure awaits • US Region 1\nSign in to explore Quarador.",11,false); Place(intent.rectTransform,Vector2.zero,Vector2.right,new Vector2(16,14),new Vector2(-16,51)); intent.color=new Color(.66f,.76f,.75f);
            feedback=Label(safe,"",12,false); feedback.color=new Color(.85f,.83f,.72f); Place(feedback.rectTransform,Vector2.zero,Vector2.right,new Vector2(22,26),new Vector2(-22,62));
            var track=Rect(safe,"Actual scene loading progress"); track.gameObject.AddComponent<Image>().color=new Color(.11f,.16f,.17f); Place(track,Vector2.zero,Vector2.right,new Vector2(36,17),new Vector2(-36,20));
            // Fill width is driven by anchorMax.x, so anchorMax (0,1) starts it empty; the whole
            // track stays hidden until EnterWorld begins loading.
            var fillRect=Rect(track,"Progress"); loadingFill=fillRect.gameObject.AddComponent<Image>(); loadingFill.color=new Color(.28f,.65f,.6f); Stretch(fillRect); fillRect.anchorMax=new Vector2(0,1); track.gameObject.SetActive(false);
            retry=Button(safe,"Retry",new Vector2(36,70),new Vector2(-36,114),Enter); retry.gameObject.SetActive(false);
            BuildSettings();
            account=new GameObject("Online account", typeof(RectTransform), typeof(QuaradorAccount)).GetComponent<QuaradorAccount>();
            // The second argument re-shows the logo and action panel; the third is EnterOnline,
            // which starts the scene load.
            account.Initialize(safe,()=>{logo.gameObject.SetActive(true);actions.gameObject.SetActive(true);},EnterOnline);
            loadingView=QuaradorLoadingView.Create(rootObject.transform); loadingView.gameObject.SetActive(false);
            var fadeRect=Rect(rootObject.transform,"Opening fade"); Stretch(fadeRect); fadeRect.gameObject.AddComponent<Image>().color=new Color(.025f,.03f,.035f);
            // The veil starts opaque and blocking input, and the actions stay hidden, until Start
            // fades it out.
            veil=fadeRect.gameObject.AddComponent<CanvasGroup>(); veil.alpha=1; veil.blocksRaycasts=true; actions.gameObject.SetActive(false);
            ApplyLayout();
        }
        IEnumerator Start()
        {
            yield return Fade(0,.65f);
            if(!ReducedMotion)yield return new WaitForSecondsRealtime(.65f);
            actions.gameObject.SetActive(true); Ready=true; veil.blocksRaycasts=false;
            // A session that is already active goes straight to the account view without waiting
            // for a click.
            if(OnlineSession.Active) OpenOnline();
        }
        void Update(){ApplyLayout();}
        void ApplyLayout()
        {
            // Safe-area anchors are screen fractions; for example, a 2400-pixel-tall screen with a
            // safe area ending at 2300 gives anchorMax.y ≈ 0.958.
            if(!canvas)return; var area=Screen.safeArea;float width=Screen.width,height=Screen.height;
            safe.anchorMin=new Vector2(area.xMin/width,area.yMin/height); safe.anchorMax=new Vector2(area.xMax/width,area.yMax/height); safe.offsetMin=safe.offsetMax=Vector2.zero;
            var target=0.56279904f; float device=width/height;
            // Crops the background by UV to the fixed ratio. A narrower screen keeps a centred
            // horizontal slice, and a wider one keeps a centred vertical slice: at 1920x1080 the
            // device ratio is 1.778, so the height fraction is 0.5628/1.778 ≈ 0.317 at a y offset
            // of ≈ 0.342.
            background.uvRect=device<target?new Rect((1-device/target)*.5f,0,device/target,1):new Rect(0,(1-target/device)*.5f,1,target/device);
            // The logo width is the smallest of 88% of the width, 57% of the height and 410; for
            // example, w 380 and h 800 give 334.4 wide and 222.9 tall.
            float w=safe.rect.width,h=safe.rect.height,logoSize=Mathf.Min(w*.88f,h*.57f,410f);
            logo.anchorMin=logo.anchorMax=new Vector2(.5f,.79f); logo.pivot=new Vector2(.5f,.5f); logo.sizeDelta=new Vector2(logoSize,logoSize*2/3); logo.anchoredPosition=Vector2.zero;
            actions.anchorMin=actions.anchorMax=new Vector2(.5f,0); actions.pivot=new Vector2(.5f,0); actions.anchoredPosition=new Vector2(0,86); actions.sizeDelta=new Vector2(Mathf.Min(w-32,380),213);
            settings.anchorMin=settings.anchorMax=new Vector2(.5f,.5f); settings.sizeDelta=new Vector2(Mathf.Min(w-32,380),Mathf.Min(h-40,390)); settings.anchoredPosition=Vector2.zero;
        }
        void BuildSettings()
        {
            settingsShade=Rect(safe,"Settings shade"); Stretch(settingsShade); settingsShade.gameObject.AddComponent<Image>().color=new Color(0,0,0,.4f); settingsShade.gameObject.SetActive(false);
            settings=Rect(safe,"Settings panel"); settings.gameObject.AddComponent<Image>().color=Color.clear; FantasyFrame.Attach(settings,FantasyFrame.Style.Panel);
            Place(Label(settings,"Settings",25,true).rectTransform,Vector2.up,Vector2.one,new Vector2(20,-64),new Vector2(-20,-20));
            var soundButton=Button(settings,"",new Vector2(20,228),new Vector2(-20,282),ToggleSound); soundLabel=soundButton.GetComponentInChildren<Text>();
            var motionButton=Button(settings,"",new Vector2(20,164),new Vector2(-20,218),ToggleMotion); motionLabel=motionButton.GetComponentInChildren<Text>();
            Button(settings,"Toggle fullscreen · F11",new Vector2(20,100),new Vector2(-20,154),LocalWindowControls.ToggleFullscreen);
            Button(settings,"Back",new Vector2(20,28),new Vector2(-20,80),()=>ShowSettings(false)); settings.gameObject.SetActive(false); RefreshSettings();
        }
        public void ShowSettings(bool show)
        {
            // Ignored once entering; the settings panel and the logo/actions swap visibility, and
            // the labels refresh from the saved values.
            if(entering)return; settings.gameObject.SetActive(show); settingsShade.gameObject.SetActive(show); logo.gameObject.SetActive(!show); actions.gameObject.SetActive(!show); RefreshSettings();
        }
        /// <summary>
        /// enabled is true when the saved value was 0, so each call flips the setting, saves it and
        /// applies the volume at once.
        /// </summary>
        public void ToggleSound(){bool enabled=LocalPreferences.GetInt(SoundKey,1)==0;LocalPreferences.SetInt(SoundKey,enabled?1:0);LocalPreferences.Save();AudioListener.volume=enabled?1:0;RefreshSettings();}
        public void ToggleMotion(){LocalPreferences.SetInt(MotionKey,ReducedMotion?0:1);LocalPreferences.Save();RefreshSettings();}
        void RefreshSettings(){soundLabel.text="Sound effects: "+(LocalPreferences.GetInt(SoundKey,1)==1?"On":"Off");motionLabel.text="Reduced motion: "+(ReducedMotion?"On":"Off");}
        public void OpenOnline(){if(!Ready||entering)return;logo.gameObject.SetActive(false);actions.gameObject.SetActive(false);account.Open();}
        /// <summary>
        /// Retry calls this; without an active session it returns to the account view instead of
        /// loading.
        /// </summary>
        public void Enter(){if(entering||!Ready)return;if(!OnlineSession.Active){OpenOnline();return;}StartCoroutine(EnterWorld());}
        void EnterOnline(){if(entering||!Ready)return;account.gameObject.SetActive(false);StartCoroutine(EnterWorld());}
        IEnumerator EnterWorld()
        {
            // Locks out settings and Enter and hides Retry before any check, so a second press
            // cannot start another load.
            entering=true;HasError=false;loadingView.gameObject.SetActive(true);loadingView.SetStage("Opening the gates","Preparing the world…",0);enter.interactable=false;settingsButton.interactable=false;retry.gameObject.SetActive(false);
            if(!Application.CanStreamedLevelBeLoaded(worldScene)){LoadError("The world scene is unavailable. Please retry or reinstall this build.");yield break;}
            // An exception from starting the load is only logged, which leaves operation null for
            // the check below.
            AsyncOperation operation=null;try{operation=SceneManager.LoadSceneAsync(worldScene,LoadSceneMode.Single);}catch(System.Exception error){Debug.LogWarning("World scene could not load: "+error.Message);}
            if(operation==null){LoadError("The world could not open. Please try again.");yield break;}
            // With activation held, progress stops at 0.9, so the loop maps 0 to 0.9 onto 0 to 1;
            // for example, 0.45 shows 50%.
            operation.allowSceneActivation=false;loadingFill.transform.parent.gameObject.SetActive(true);float began=Time.realtimeSinceStartup;
            // After 20 real seconds the feedback switches to the "Still preparing" wording.
            while(operation.progress<.9f){float p=Mathf.Clamp01(operation.progress/.9f);loadingFill.rectTransform.anchorMax=new Vector2(p,1);loadingView.SetStage("Opening the gates",string.Format("Preparing the world • {0:0}%",p*100),p);feedback.text=(Time.realtimeSinceStartup-began>20f?"Still preparing world… ":"Preparing world… ")+string.Format("{0:0}%",p*100);yield return null;}
            // The veil blocks input and fades to opaque before activation is allowed, so the scene
            // switch happens behind it.
            loadingView.SetStage("Your adventure awaits","Connecting to your world…",-1);loadingFill.rectTransform.anchorMax=Vector2.one;feedback.text="Entering world…";veil.blocksRaycasts=true;yield return Fade(1,.35f);operation.allowSceneActivation=true;
        }
        /// <summary>
        /// Undoes EnterWorld's locks and leaves the message and Retry visible while the action
        /// panel stays hidden.
        /// </summary>
        void LoadError(string message){entering=false;HasError=true;loadingView.gameObject.SetActive(false);feedback.text=message;enter.interactable=true;settingsButton.interactable=true;retry.gameObject.SetActive(true);actions.gameObject.SetActive(false);}
        /// <summary>
        /// Uses unscaled time, so a zero time scale does not stall it. Reduced motion jumps
        /// straight to the end value, and the last assignment lands exactly on it.
        /// </summary>
        IEnumerator Fade(float end,float duration){ if(ReducedMotion){veil.alpha=end;yield break;} float start=veil.alpha,t=0;while(t<duration){t+=Time.unscaledDeltaTime;veil.alpha=Mathf.Lerp(start,end,t/duration);yield return null;}veil.alpha=end;}
        /// <summary>
        /// SetParent with false keeps the local layout values rather than the world position.
        /// </summary>
        static RectTransform Rect(Transform parent,string name){var rect=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();rect.SetParent(parent,false);return rect;}
        static void Stretch(RectTransform r){Place(r,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);}
        static void Place(RectTransform r,Vector2 min,Vector2 max,Vector2 lo,Vector2 hi){r.anchorMin=min;r.anchorMax=max;r.offsetMin=lo;r.offsetMax=hi;}
        /// <summary>
        /// Titles use the loaded heading font when it exists; other text, or a missing heading,
        /// uses the built-in font.
        /// </summary>
        Text Label(Transform parent,string value,int size,bool title){var text=Rect(parent,value).gameObject.AddComponent<Text>();text.font=title&&heading?heading:Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");text.fontSize=size;text.text=value;text.color=new Color(.95f,.86f,.65f);text.alignment=TextAnchor.MiddleCenter;text.raycastTarget=false;return text;}
        /// <summary>
        /// The frame is the button's target graphic, so the pressed and disabled tints apply to it;
        /// the label is inset 10 by 5 inside the button.
        /// </summary>
        Button Button(Transform parent,string label,Vector2 lo,Vector2 hi,UnityEngine.Events.UnityAction action){var rect=Rect(parent,label);Place(rect,Vector2.zero,Vector2.right,lo,hi);rect.gameObject.AddComponent<Image>().color=Color.clear;var frame=FantasyFrame.Attach(rect,FantasyFrame.Style.Button);var button=rect.gameObject.AddComponent<Button>();button.targetGraphic=frame;button.onClick.AddListener(action);var colors=button.colors;colors.pressedColor=new Color(.62f,.75f,.72f);colors.disabledColor=new Color(.45f,.5f,.5f);button.colors=colors;var text=Label(rect,label,17,true);Stretch(text.rectTransform);text.rectTransform.offsetMin=new Vector2(10,5);text.rectTransform.offsetMax=new Vector2(-10,-5);return button;}
    }
}
