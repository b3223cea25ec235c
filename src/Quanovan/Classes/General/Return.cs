/*
 * Describes a reply as nested plain classes: a list of text answers, a status number and an entry
 * that may carry a text input, a text area, a list of value-text options or a file field. Every
 * nested part is a reference type that defaults to null, so a reply can fill in only the parts it
 * uses.
 */
using System.Collections.Generic;

namespace Quanovan.Classes.General
{
    public class Return
    {
        /// <summary>
        /// Message here binds to the nested Return.Message, not Quanovan.Classes.General.Message,
        /// because the nested name hides the outer one inside Return.
        /// </summary>
        public List<Message> Answers { get; set; }
        public Options Parameters { get; set; }
        public Entry Question { get; set; }

        public class Message
        {
            public _Text Text { get; set; }

            public class _Text
            {
                public string Text { get; set; }
            }
        }

        public class Options
        {
            public int Status { get; set; }
        }

        public class Entry
        {
            public _Input Input { get; set; }
            public _Area Area { get; set; }
            public _List List { get; set; }
            public _File File { get; set; }

            public class _Input
            {
                public _Text Text { get; set; }

                public class _Text
                {
                    public string Placeholder { get; set; }
                }
            }

            public class _Area
            {
                public string Placeholder { get; set; }
            }

            public class _List
            {
                public List<_Options> Options { get; set; }

                public class _Options
                {
                    public string Value { get; set; }
                    public string Text { get; set; }
                }
            }

            public class _File
            {
                public string Label { get; set; }
                public bool Multiple { get; set; }
            }
        }
    }
}
