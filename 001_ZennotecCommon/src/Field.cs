using System;

namespace Zennotec.Common
{
    /// <summary>
    /// A directory field as DirectorySettings.xml defines it, with its value while a page shows
    /// or changes it.
    /// </summary>
    [Serializable]
    public class Field
    {
        /// <summary>
        /// Kinds of field. Each app names the kinds its own way; names of one kind share a value,
        /// except the two list kinds (a plain choice and a choice that takes typed text) that
        /// stand side by side in one switch.
        /// </summary>
        public enum Type
        {
            Text = 0, TextBox = 0, singleLineTextBox = 0, TEXT_BOX = 0, TextArea = 0,
            Choice = 1, dropDownList = 1, DropDown = 1, COMBO_BOX = 1, ComboBox = 1, combobox = 1,
            WriteInChoice = 2, radioButtonList = 2, Combo = 2, COMBO_BOX_EX = 2, MultiSelect = 2,
            MaskedTextBox = 3, maskedTextBox = 3, MaskedBox = 3, MASKED_TEXT_BOX = 3, Mask = 3,
            CheckBox = 4, CHECK_BOX = 4,
            DatePicker = 5,
            Label = 6, LABEL = 6,
            Photo = 7, photo = 7,
            LookupField = 8, lookup = 8, Lookup = 8, URL = 8,
            Hyperlink = 9, HyperLink = 9, WEB = 9
        }

        public string Id { get; set; }
        public string Attribute { get; set; }
        public string Label { get; set; }
        public object Value { get; set; }
        public string Text { get; set; }
        public object OldValue { get; set; }
        public string OldText { get; set; }

        // The type as the settings name it; InternalType follows from it.
        public string ExternalType { get; set; }

        public Type InternalType
        {
            get { return (Type)Enum.Parse(typeof(Type), ExternalType ?? "Text", true); }
        }

        public string DefaultValue { get; set; }
        public string Example { get; set; }
        public bool DoubleWide { get; set; }
        public bool HorizontalForm { get; set; }
        public bool Editable { get; set; }
        public bool Required { get; set; }
        public bool SetPhoneValidation { get; set; }
        public bool SetAssistantPhone { get; set; }
        public string RegexValidation { get; set; }
        public bool MultiLine { get; set; }
        public int MaxLength { get; set; }
        public string Mask { get; set; }
        public string FormatExample { get; set; }
        public bool LowerCase { get; set; }
        public string Format { get; set; }
        public string HyperlinkType { get; set; }
        public string CountryCode { get; set; }
    }

    [Serializable]
    public class Photo
    {
        public string Id { get; set; }
        public string Attribute { get; set; }
        public string Label { get; set; }
        public bool Editable { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public int Quality { get; set; }
        public string DefaultValue { get; set; }
    }

    [Serializable]
    public class Note
    {
        public bool Visible { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class Section
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public Photo Photo { get; set; }
        public System.Collections.Generic.List<Field> Fields { get; set; }
        public Note Note { get; set; }
    }
}
