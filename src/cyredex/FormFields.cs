/*
 * Carries a simple form's title, message, four button captions and the number of the chosen button
 * to and from a FormFields element. SetFields writes every property as attributes on the request.
 * SetResults reads them back from the reply, parsing Result as an integer.
 */
using System.Xml;

namespace cyredex
{
    public class FormFields : IFormFields
    {
        private const string TitleField = "Title",
            MessageField = "Message",
            Button1TextField = "Button1Text",
            Button2TextField = "Button2Text",
            Button3TextField = "Button3Text",
            Button4TextField = "Button4Text";
        private const string ResultField = "Result";

        private const string FormElement = "FormFields";

        #region IFormFields Members

        /// <summary>
        /// Set title of form.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Set message of form.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Set text for Button 1 of form.
        /// </summary>
        public string Button1Text { get; set; }
        /// <summary>
        /// Set text for Button 2 of form.
        /// </summary>
        public string Button2Text { get; set; }
        /// <summary>
        /// Set text for Button 3 of form.
        /// </summary>
        public string Button3Text { get; set; }
        /// <summary>
        /// Set text for Button 4 of form.
        /// </summary>
        public string Button4Text { get; set; }

        /// <summary>
        /// Get the result for which button is clicked.
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Title is not reset here and keeps its previous value; the other text fields become empty
        /// and Result goes back to 0.
        /// </summary>
        public void Clear()
        {
            Message = Button1Text = Button2Text =
                Button3Text = Button4Text = string.Empty;
            Result = 0;
        }

        #endregion

        /// <summary>
        /// Called with the reply document despite the parameter's name. XmlElement.GetAttribute
        /// returns an empty string for a missing attribute, so absent fields come back as "".
        /// </summary>
        public void SetResults(XmlDocument docRequest)
        {
            var requestEl = docRequest.DocumentElement;
            var formEl = CIPUtils.getElement(requestEl, FormElement);
            

            Title = formEl.GetAttribute(TitleField);
            Message = formEl.GetAttribute(MessageField);
            Button1Text = formEl.GetAttribute(Button1TextField);
            Button2Text = formEl.GetAttribute(Button2TextField);
            Button3Text = formEl.GetAttribute(Button3TextField);
            Button4Text = formEl.GetAttribute(Button4TextField);
            // The reply carries the result as text, and CIPUtils.parseInt turns it into the button
            // number.
            Result = CIPUtils.parseInt(formEl.GetAttribute(ResultField));
        }

        /// <summary>
        /// Writes all seven values as attributes, including the current Result, and returns the
        /// element it filled.
        /// </summary>
        public XmlElement SetFields(XmlDocument docRequest)
        {
            var requestEl = docRequest.DocumentElement;
            var formEl = CIPUtils.getElement(docRequest.DocumentElement, FormElement);
            requestEl.AppendChild(formEl);


            formEl.SetAttribute(TitleField, Title);
            formEl.SetAttribute(MessageField, Message);
            formEl.SetAttribute(Button1TextField, Button1Text);
            formEl.SetAttribute(Button2TextField, Button2Text);
            formEl.SetAttribute(Button3TextField, Button3Text);
            formEl.SetAttribute(Button4TextField, Button4Text);
            // The integer is written as plain text, e.g. 2 becomes "2".
            formEl.SetAttribute(ResultField, string.Format("{0}", Result));

            return formEl;
        }
    }
}
