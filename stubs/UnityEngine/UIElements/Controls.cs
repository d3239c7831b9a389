// Stand-in for Unity's UI Toolkit controls (Label, Button, TextField, Image and their bases; values kept, nothing drawn); not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";

        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label(string text = "") => this.text = text;
    }

    /// <summary>Raises clicked on a ClickEvent or a NavigationSubmitEvent that reaches it.</summary>
    public class Button : TextElement
    {
        public Button(Action click = null)
        {
            clicked += click;
            focusable = true;
            RegisterCallback<ClickEvent>(e => clicked?.Invoke());
            RegisterCallback<NavigationSubmitEvent>(e => clicked?.Invoke());
        }

        public event Action clicked;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T v);
    }

    public static class INotifyValueChangedExtensions
    {
        /// <summary>Registers cb for ChangeEvent&lt;T&gt; on the control; false when it takes no callbacks.</summary>
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> c, EventCallback<ChangeEvent<T>> cb)
        {
            if (c is not CallbackEventHandler handler)
            {
                return false;
            }
            handler.RegisterCallback(cb);
            return true;
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T current;

        /// <summary>Setting a different value sends ChangeEvent&lt;T&gt; to the field.</summary>
        public T value
        {
            get => current;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(current, value))
                {
                    current = value;
                    Send(new ChangeEvent<T> { newValue = value });
                }
            }
        }

        public void SetValueWithoutNotify(T v) => current = v;
    }

    public abstract class TextInputBaseField<T> : BaseField<T>
    {
        /// <summary>The class of the inner input box.</summary>
        public static readonly string inputUssClassName = "unity-base-text-field__input";

        public bool isReadOnly { get; set; }

        /// <summary>-1: no limit on what is typed.</summary>
        public int maxLength { get; set; } = -1;
    }

    /// <summary>A text box: the field, holding an inner input element of class inputUssClassName.</summary>
    public class TextField : TextInputBaseField<string>
    {
        public TextField()
        {
            SetValueWithoutNotify("");
            focusable = true;
            var input = new VisualElement();
            input.AddToClassList(inputUssClassName);
            Add(input);
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }

        public ScaleMode scaleMode { get; set; }
    }
}
