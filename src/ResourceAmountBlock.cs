/*
 * Shows rows of resource costs or amounts, each a label followed by icon and value groups, built
 * as child objects under this component. Configure sets the font, colours and size used by later
 * SetLines calls. SetLines throws away all existing children and rebuilds from the given lines,
 * skipping lines with no amounts. When no lines remain it hides the object and reports a zero
 * height. ResourceAmountLine and ResourceAmount hold the data, replacing null strings and arrays
 * with empty ones.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.UI;
namespace ProjectMomentum.Client{public sealed class ResourceAmountBlock:MonoBehaviour{
    /// <summary>
    /// The font stays null until Configure is called, so Configure should come before SetLines.
    /// </summary>
    const float LineHeight=26f;Font font;Color labelColor=Color.white;Color valueColor=Color.white;int fontSize=14;
    /// <summary>
    /// 26 units per non-empty line, so three lines give 78; set even when the block ends up hidden.
    /// </summary>
    public float PreferredHeight{get;private set;}
    public void Configure(Font displayFont,Color displayLabelColor,Color displayValueColor,int displayFontSize=14){font=displayFont;labelColor=displayLabelColor;valueColor=displayValueColor;fontSize=displayFontSize;}
    public void SetLines(params ResourceAmountLine[] lines)
    {
        for(int i=transform.childCount-1;i>=0;i--)
        {
            // Destroy only takes effect at the end of the frame, so children are deactivated first
            // to keep old rows from showing or being laid out beside the new ones.
            GameObject child=transform.GetChild(i).gameObject;child.SetActive(false);Destroy(child);
        }
        List<ResourceAmountLine> nonEmptyLines=new List<ResourceAmountLine>();
        // A null array counts as no lines, and null or empty lines are dropped.
        foreach(ResourceAmountLine line in lines??Array.Empty<ResourceAmountLine>())
            if(line!=null&&line.Amounts!=null&&line.Amounts.Length>0)nonEmptyLines.Add(line);
        PreferredHeight=nonEmptyLines.Count*LineHeight;
        gameObject.SetActive(nonEmptyLines.Count>0);
        if(nonEmptyLines.Count==0)return;
        RectTransform rect=(RectTransform)transform;
        rect.sizeDelta=new Vector2(rect.sizeDelta.x,PreferredHeight);
        for(int i=0;i<nonEmptyLines.Count;i++)CreateLine(nonEmptyLines[i],i);
    }
    void CreateLine(ResourceAmountLine line,int index)
    {
        GameObject row=new GameObject("Resource Line "+(index+1));
        row.transform.SetParent(transform,false);
        RectTransform rowRect=row.AddComponent<RectTransform>();
        // Rows stretch across the top and stack downward, so row index 2 sits at -52.
        rowRect.anchorMin=new Vector2(0,1);rowRect.anchorMax=new Vector2(1,1);rowRect.pivot=new Vector2(.5f,1);rowRect.anchoredPosition=new Vector2(0,-index*LineHeight);rowRect.sizeDelta=new Vector2(0,LineHeight);
        HorizontalLayoutGroup layout=row.AddComponent<HorizontalLayoutGroup>();
        layout.padding=new RectOffset(0,0,1,1);layout.spacing=8f;layout.childAlignment=TextAnchor.MiddleLeft;
        layout.childControlWidth=false;layout.childControlHeight=false;layout.childForceExpandWidth=false;layout.childForceExpandHeight=false;
        // The row layout does not control child sizes, so the fixed 138-unit label width and every
        // sizeDelta below set the widths directly.
        CreateText(row.transform,line.Label,labelColor,138f,TextAnchor.MiddleLeft);
        foreach(ResourceAmount amount in line.Amounts)CreateAmount(row.transform,amount);
    }
    void CreateAmount(Transform parent,ResourceAmount amount)
    {
        GameObject group=new GameObject("Resource Amount");
        group.transform.SetParent(parent,false);
        RectTransform groupRect=group.AddComponent<RectTransform>();
        HorizontalLayoutGroup layout=group.AddComponent<HorizontalLayoutGroup>();
        layout.spacing=4f;layout.childAlignment=TextAnchor.MiddleLeft;layout.childControlWidth=false;layout.childControlHeight=false;layout.childForceExpandWidth=false;layout.childForceExpandHeight=false;
        bool hasPrefix=!string.IsNullOrEmpty(amount.Prefix);
        if(hasPrefix)CreateText(group.transform,amount.Prefix,labelColor,48f,TextAnchor.MiddleRight);
        GameObject iconObject=new GameObject("Icon");
        iconObject.transform.SetParent(group.transform,false);
        Image image=iconObject.AddComponent<Image>();
        image.sprite=amount.Icon;image.preserveAspect=true;image.raycastTarget=false;
        // Without a sprite the icon is made transparent but keeps its 20-unit slot, so values
        // still line up.
        image.color=amount.Icon!=null?Color.white:Color.clear;
        image.rectTransform.sizeDelta=new Vector2(20,20);
        Text value=CreateText(group.transform,amount.Value,valueColor,34f,TextAnchor.MiddleLeft);
        // The value is as wide as its text, rounded up plus 2, but at least 34: a preferred width
        // of 41.3 gives 44.
        float valueWidth=Mathf.Max(34f,Mathf.Ceil(value.preferredWidth)+2f);
        value.rectTransform.sizeDelta=new Vector2(valueWidth,24f);
        // The group sizes itself by hand: icon 20 + spacing 4 + value 44 = 68, and a prefix adds
        // 48 + 4 for 120.
        float width=20f+layout.spacing+valueWidth;
        if(hasPrefix)width+=48f+layout.spacing;
        groupRect.sizeDelta=new Vector2(width,24f);
    }
    Text CreateText(Transform parent,string value,Color color,float width,TextAnchor alignment)
    {
        GameObject textObject=new GameObject("Text");
        textObject.transform.SetParent(parent,false);
        Text text=textObject.AddComponent<Text>();
        text.font=font;text.fontSize=fontSize;text.alignment=alignment;text.color=color;text.text=value??string.Empty;
        text.raycastTarget=false;
        text.rectTransform.sizeDelta=new Vector2(width,24f);
        return text;
    }
}
/// <summary>
/// Null label or amounts become empty, so SetLines skips such a line instead of failing on it.
/// </summary>
public sealed class ResourceAmountLine{public ResourceAmountLine(string label,params ResourceAmount[] amounts){Label=label??string.Empty;Amounts=amounts??Array.Empty<ResourceAmount>();}public string Label{get;}public ResourceAmount[] Amounts{get;}}
/// <summary>
/// Null value or prefix become empty strings; a null icon is kept and drawn as an empty slot.
/// </summary>
public sealed class ResourceAmount{public ResourceAmount(Sprite icon,string value,string prefix=null){Icon=icon;Value=value??string.Empty;Prefix=prefix??string.Empty;}public Sprite Icon{get;}public string Value{get;}public string Prefix{get;}}
}
