using Il2CppSLZ.Bonelab;
using UnityEngine;
using UnityEngine.UI;

namespace Reacty;

internal sealed partial class NativeRadialIcon
{
    void Show(PageItemView view, PageItem item)
    {
        if (Item == null || item != Item)
        {
            // The view now shows another item, so the Reacty image leaves it.
            if (_image && _image.GetComponentInParent<PageItemView>() == view) _image.gameObject.SetActive(false);
            return;
        }
        // A view that showed the icon before gets its native icon back first.
        RestoreNativeIcon();
        if (!_art) _art = ReactionArt.Load("Icons.reacty.png");
        if (!_image)
        {
            _image = new GameObject(IconName).AddComponent<RawImage>();
            _image.raycastTarget = false;
        }
        _image.texture = _art;
        _image.transform.SetParent(view.transform, false);
        // Sits just above the label, as wide as the label is tall.
        RectTransform label = view.textMesh.rectTransform;
        float size = Mathf.Max(label.sizeDelta.y, 32f);
        _image.rectTransform.sizeDelta = new Vector2(size, size);
        _image.rectTransform.anchoredPosition = label.anchoredPosition + new Vector2(0, size);
        _image.gameObject.SetActive(true);
        _nativeIcon = view.icon ? view.icon.gameObject : null;
        _nativeIconWasActive = _nativeIcon && _nativeIcon.activeSelf;
        if (_nativeIcon) _nativeIcon.SetActive(false);
        _iconView = view;
    }
}
