namespace Box.OutLook_AddIn
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    /// VSTO generated class
    /// </summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Microsoft.VisualStudio.Tools.Applications.Attributes.StartupObjectAttribute.#ctor(System.String,Microsoft.VisualStudio.Tools.Applications.Attributes.LanguageSupport)", Justification = "Internal Implementation")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed partial class Globals
    {
        /// <summary>
        /// Private member.
        /// </summary>
        private static Factory _factory;

        /// <summary>
        /// Private member.
        /// </summary>
        private static ThisAddIn _ThisAddIn;

        /// <summary>
        /// Private member.
        /// </summary>
        private static ThisRibbonCollection _ThisRibbonCollection;

        /// <summary>
        /// Private member.
        /// </summary>
        private static ThisFormRegionCollection _ThisFormRegionCollection;

        /// <summary>
        /// Initializes a new instance of the <see cref="Globals" /> class.
        /// </summary>
        private Globals()
        {
        }

        /// <summary>
        /// Gets ThisAddIn
        /// </summary>
        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }

            set
            {
                if (_ThisAddIn == null)
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Gets factory
        /// </summary>
        internal static Factory Factory
        {
            get
            {
                return _factory;
            }

            set
            {
                if (_factory == null)
                {
                    _factory = value;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Gets ThisRibbonCollection
        /// </summary>
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null)
                {
                    _ThisRibbonCollection = new ThisRibbonCollection(Factory.GetRibbonFactory());
                }

                return _ThisRibbonCollection;
            }
        }

        /// <summary>
        /// Gets ThisFormRegionCollection
        /// </summary>
        internal static ThisFormRegionCollection FormRegions
        {
            get
            {
                if (_ThisFormRegionCollection == null)
                {
                    _ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }

                return _ThisFormRegionCollection;
            }
        }
    }
}
