/*
 * Adds a Cut, Copy, Paste and Select all popup to a Unity UI InputField, opened by a right-click
 * or by holding the left pointer still for LongPressSeconds. The pointer handlers record the press
 * time and position. Update turns a long enough hold into ShowMenu, and OnDrag cancels the hold
 * once the pointer moves past a dpi-based distance. ShowMenu snapshots the text and selection,
 * then builds a full-canvas overlay and a button panel on the root canvas. Each action works on
 * that snapshot, writes the result back through ReplaceSelection or RestoreSelection, and closes
 * the menu.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ProjectMomentum.Client{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(InputField))]
    public sealed class InputFieldContextMenu : MonoBehaviour,IPointerClickHandler,IPointerDownHandler,IPointerUpHandler,IDragHandler
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so a paused or slowed timeScale does not stretch or
        /// shrink the hold.
        /// </summary>
        const float LongPressSeconds=.55f;
        const float MenuWidth=176f;
        const float MenuItemHeight=40f;
        const float MenuPadding=4f;
        /// <summary>
        /// Static, so the menu is shared by every instance: opening one on any field closes
        /// whatever menu is already open, and OnDisable closes it only when this instance owns it.
        /// </summary>
        static GameObject activeOverlay;
        static InputFieldContextMenu activeOwner;

        InputField input;
        bool pointerDown,longPressEligible;
        float pointerDownTime;
        Vector2 pointerDownPosition;
        /// <summary>
        /// Offsets into capturedText, not necessarily into the field's current text, with
        /// selectionStart never above selectionEnd.
        /// </summary>
        int selectionStart,selectionEnd;
        string capturedText=string.Empty;

        void Awake(){input=GetComponent<InputField>();}
        void Update()
        {
            // Both flags are cleared before ShowMenu, so one hold opens the menu once; the true
            // argument lifts the panel above the touch point.
            if(!pointerDown||!longPressEligible||Time.unscaledTime-pointerDownTime<LongPressSeconds)return;
            pointerDown=false;longPressEligible=false;ShowMenu(pointerDownPosition,true);
        }
        void OnDisable(){pointerDown=false;longPressEligible=false;if(activeOwner==this)CloseActiveMenu();}
        public void OnPointerClick(PointerEventData eventData){if(eventData.button==PointerEventData.InputButton.Right)ShowMenu(eventData.position,false);}
        /// <summary>
        /// Only left presses can become long presses; on desktop, mouse pointers have negative ids
        /// while touches have ids of zero or more, so a held mouse button opens nothing there.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData){pointerDown=eventData.button==PointerEventData.InputButton.Left;longPressEligible=pointerDown&&(Application.isMobilePlatform||eventData.pointerId>=0);pointerDownTime=Time.unscaledTime;pointerDownPosition=eventData.position;}
        public void OnPointerUp(PointerEventData eventData){pointerDown=false;longPressEligible=false;}
        /// <summary>
        /// The drag tolerance is 8% of the screen dpi with a floor of 12 pixels: at 326 dpi it is
        /// about 26 pixels, at 96 dpi it stays 12. Squared lengths are compared to skip the square
        /// root.
        /// </summary>
        public void OnDrag(PointerEventData eventData){float threshold=Mathf.Max(12f,Screen.dpi>0f?Screen.dpi*.08f:12f);if((eventData.position-pointerDownPosition).sqrMagnitude>threshold*threshold)longPressEligible=false;}

        public void ShowMenu(Vector2 screenPosition,bool mobilePlacement)
        {
            if(!EnsureInput()||!input.IsActive()||!input.interactable)return;
            // The text and selection are read before anything else, because clicking the overlay or
            // the buttons can move focus and change the field's own selection and text (onEndEdit
            // may rewrite it), so Cut, Copy and Paste act on what the menu opened on.
            CaptureSelection();
            // Any open menu, including one owned by another field, is closed only after the
            // snapshot so that field's state is not read here.
            CloseActiveMenu();
            Canvas canvas=GetComponentInParent<Canvas>();
            if(canvas==null)return;
            // The root canvas is used so the overlay covers the whole screen even when the field
            // sits in a nested canvas.
            canvas=canvas.rootCanvas;
            RectTransform canvasRect=canvas.transform as RectTransform;
            if(canvasRect==null)return;

            activeOwner=this;
            activeOverlay=CreateOverlay(canvasRect);
            RectTransform panel=CreatePanel(activeOverlay.transform,screenPosition,mobilePlacement,canvas,canvasRect);
            bool hasSelection=selectionEnd>selectionStart;
            // Password and Pin fields disable Cut and Copy so hidden text never reaches the
            // clipboard, but Paste stays available.
            bool protectedText=input.contentType==InputField.ContentType.Password||input.contentType==InputField.ContentType.Pin;
            bool editable=!input.readOnly;
            CreateMenuButton(panel,"Cut",0,editable&&hasSelection&&!protectedText,CutSelection);
            CreateMenuButton(panel,"Copy",1,hasSelection&&!protectedText,CopySelection);
            // The clipboard is checked when the menu opens; PasteClipboard reads it again when
            // clicked.
            CreateMenuButton(panel,"Paste",2,editable&&!string.IsNullOrEmpty(GUIUtility.systemCopyBuffer),PasteClipboard);
            CreateMenuButton(panel,"Select all",3,!string.IsNullOrEmpty(input.text),SelectAll);
        }

        public void CutSelection()
        {
            if(!EnsureInput()||input.readOnly||IsProtectedText()||selectionEnd<=selectionStart)return;
            // The offsets are valid for this Substring because CaptureSelection clamped them to
            // the captured text's length.
            GUIUtility.systemCopyBuffer=capturedText.Substring(selectionStart,selectionEnd-selectionStart);
            ReplaceSelection(string.Empty);
        }

        public void CopySelection()
        {
            if(!EnsureInput()||IsProtectedText()||selectionEnd<=selectionStart)return;
            GUIUtility.systemCopyBuffer=capturedText.Substring(selectionStart,selectionEnd-selectionStart);
            // Copy leaves the text alone but re-selects the range, because clicking the menu may
            // have moved focus away from the field.
            RestoreSelection(selectionStart,selectionEnd);
            CloseActiveMenu();
        }

        public void PasteClipboard(){if(EnsureInput()&&!input.readOnly)ReplaceSelection(NormalizePastedText(GUIUtility.systemCopyBuffer));}
        public void SelectAll()
        {
            if(!EnsureInput())return;
            // Select all reads the current text instead of the snapshot, then selects it from 0 to
            // its length.
            capturedText=input.text??string.Empty;selectionStart=0;selectionEnd=capturedText.Length;RestoreSelection(selectionStart,selectionEnd);CloseActiveMenu();
        }

        public static void DismissActiveMenu(){CloseActiveMenu();}

        void CaptureSelection()
        {
            capturedText=input.text??string.Empty;
            int length=capturedText.Length;
            // Both ends are clamped to the text and then ordered, so a backwards selection works:
            // anchor 7 and focus 2 give start 2 and end 7.
            int anchor=Mathf.Clamp(input.selectionAnchorPosition,0,length);
            int focus=Mathf.Clamp(input.selectionFocusPosition,0,length);
            selectionStart=Mathf.Min(anchor,focus);
            selectionEnd=Mathf.Max(anchor,focus);
        }

        void ReplaceSelection(string replacement)
        {
            string text=capturedText;
            int start=Mathf.Clamp(selectionStart,0,text.Length);
            int end=Mathf.Clamp(selectionEnd,start,text.Length);
            replacement=replacement??string.Empty;
            if(input.characterLimit>0)
            {
                // Space left after removing the selection: with a limit of 10, eight characters
                // and selection 2 to 5, remaining is 10 - 5 = 5, so a seven-character paste is cut
                // to five.
                int remaining=Mathf.Max(0,input.characterLimit-(text.Length-(end-start)));
                if(replacement.Length>remaining)replacement=replacement.Substring(0,remaining);
            }
            // Start lies within both the old and new text, so moving the caret and selection there
            // first keeps them in range when the text is assigned.
            input.caretPosition=start;input.selectionAnchorPosition=start;input.selectionFocusPosition=start;
            input.text=text.Substring(0,start)+replacement+text.Substring(end);
            // The snapshot is refreshed from the field, so later actions use whatever the field
            // ended up holding.
            capturedText=input.text??string.Empty;
            int caret=start+replacement.Length;
            selectionStart=caret;selectionEnd=caret;
            RestoreSelection(caret,caret);
            CloseActiveMenu();
        }

        string NormalizePastedText(string value)
        {
            value=value??string.Empty;
            // Single-line fields drop carriage returns and turn line feeds into spaces, so
            // "a\r\nb" pastes as "a b".
            if(input.lineType==InputField.LineType.SingleLine)value=value.Replace("\r",string.Empty).Replace("\n"," ");
            return value;
        }

        bool IsProtectedText(){return input.contentType==InputField.ContentType.Password||input.contentType==InputField.ContentType.Pin;}
        bool EnsureInput(){if(input==null)input=GetComponent<InputField>();return input!=null;}
        /// <summary>
        /// The field is activated first, then the caret and selection are placed, with the focus
        /// end at end.
        /// </summary>
        void RestoreSelection(int start,int end){input.ActivateInputField();input.caretPosition=end;input.selectionAnchorPosition=start;input.selectionFocusPosition=end;}

        static GameObject CreateOverlay(RectTransform canvasRect)
        {
            // A full-canvas, nearly invisible button; any click that misses the panel lands on it
            // and closes the menu.
            GameObject overlay=new GameObject("Input Context Menu Overlay",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image),typeof(Button));
            overlay.transform.SetParent(canvasRect,false);
            RectTransform rect=(RectTransform)overlay.transform;
            rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=Vector2.zero;rect.offsetMax=Vector2.zero;
            Image image=overlay.GetComponent<Image>();image.color=new Color(0,0,0,.01f);
            Button button=overlay.GetComponent<Button>();button.targetGraphic=image;button.transition=Selectable.Transition.None;
            button.onClick.AddListener(CloseActiveMenu);
            // Last sibling, so it draws above the rest of the canvas and receives raycasts first.
            overlay.transform.SetAsLastSibling();
            return overlay;
        }

        static RectTransform CreatePanel(Transform parent,Vector2 screenPosition,bool mobilePlacement,Canvas canvas,RectTransform canvasRect)
        {
            GameObject panel=new GameObject("Input Context Menu",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image),typeof(Outline));
            panel.transform.SetParent(parent,false);
            RectTransform rect=(RectTransform)panel.transform;
            // Centre anchors with a top-left pivot make anchoredPosition the panel's top-left
            // corner in the canvas's local coordinates.
            rect.anchorMin=new Vector2(.5f,.5f);rect.anchorMax=new Vector2(.5f,.5f);rect.pivot=new Vector2(0f,1f);
            // Four rows plus padding: 40 * 4 + 4 * 2 = 168 units.
            float height=MenuItemHeight*4+MenuPadding*2;
            rect.sizeDelta=new Vector2(MenuWidth,height);
            // Screen Space Overlay canvases take no camera; other render modes convert through the
            // canvas's worldCamera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect,screenPosition,canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera,out Vector2 localPoint);
            // For touch, the top edge is raised by 168 + 12 = 180 units so the panel sits above
            // the finger instead of under it.
            float preferredY=localPoint.y+(mobilePlacement?height+12f:0f);
            // Keeps an 8-unit margin on every side; because the pivot is top-left, x stops at xMax
            // minus the width and y at yMin plus the height. On a centred 1920-wide canvas x runs
            // from -952 to 776.
            rect.anchoredPosition=new Vector2(Mathf.Clamp(localPoint.x,canvasRect.rect.xMin+8f,canvasRect.rect.xMax-MenuWidth-8f),Mathf.Clamp(preferredY,canvasRect.rect.yMin+height+8f,canvasRect.rect.yMax-8f));
            Image image=panel.GetComponent<Image>();image.color=new Color32(18,14,15,252);
            Outline outline=panel.GetComponent<Outline>();outline.effectColor=new Color32(184,146,82,255);outline.effectDistance=new Vector2(1,-1);
            return rect;
        }

        static void CreateMenuButton(RectTransform panel,string label,int index,bool interactable,System.Action action)
        {
            GameObject item=new GameObject(label+" Button",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image),typeof(Button));
            item.transform.SetParent(panel,false);
            RectTransform rect=(RectTransform)item.transform;
            rect.anchorMin=new Vector2(0,1);rect.anchorMax=new Vector2(1,1);rect.pivot=new Vector2(.5f,1);
            // Rows stack down from the top padding: index 2 sits at -4 - 80 = -84, and the 39-unit
            // height leaves a 1-unit gap between rows.
            rect.anchoredPosition=new Vector2(0,-MenuPadding-index*MenuItemHeight);
            rect.sizeDelta=new Vector2(0,MenuItemHeight-1f);
            Image image=item.GetComponent<Image>();
            image.color=index%2==0?new Color32(51,42,38,255):new Color32(42,34,32,255);
            Button button=item.GetComponent<Button>();
            button.targetGraphic=image;button.interactable=interactable;button.colors=CreateButtonColors(image.color);
            // Navigation is off, so arrow keys and controllers cannot move between menu buttons.
            button.navigation=new Navigation{mode=Navigation.Mode.None};
            button.onClick.AddListener(()=>action());

            GameObject textObject=new GameObject("Text",typeof(RectTransform),typeof(CanvasRenderer),typeof(Text));
            textObject.transform.SetParent(item.transform,false);
            RectTransform textRect=(RectTransform)textObject.transform;
            textRect.anchorMin=Vector2.zero;textRect.anchorMax=Vector2.one;textRect.offsetMin=new Vector2(12,3);textRect.offsetMax=new Vector2(-10,-3);
            Text text=textObject.GetComponent<Text>();
            // The theme font is used when one loads, otherwise Unity's built-in LegacyRuntime
            // font.
            GothicUI.GothicUiTheme theme=ProjectMomentum.Client.GothicUI.GothicUiTheme.LoadDefault();
            text.font=theme!=null&&theme.BodyFont!=null?theme.BodyFont:Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text=label;text.fontSize=16;text.alignment=TextAnchor.MiddleLeft;
            text.color=interactable?new Color32(239,235,222,255):new Color32(125,118,108,255);
            text.raycastTarget=false;
        }

        static ColorBlock CreateButtonColors(Color normal)
        {
            // Hover lightens the row 16% toward white and press darkens it 20% toward black;
            // disabled rows use a fixed dark tint.
            return new ColorBlock{normalColor=normal,highlightedColor=Color.Lerp(normal,Color.white,.16f),pressedColor=Color.Lerp(normal,Color.black,.2f),selectedColor=normal,disabledColor=new Color32(31,27,26,230),colorMultiplier=1f,fadeDuration=.06f};
        }

        static void CloseActiveMenu()
        {
            if(activeOverlay!=null)
            {
                // Destroy is deferred to the end of the frame in play mode; outside play mode
                // DestroyImmediate is used. The statics are cleared either way.
                if(Application.isPlaying)Destroy(activeOverlay);else DestroyImmediate(activeOverlay);
            }
            activeOverlay=null;activeOwner=null;
        }
    }
}
