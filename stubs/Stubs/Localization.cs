// Stand-in for the host's WELNEVEL.SystemEx.Localization library: a translator type gives the
// text of a key from its own resources.
using System;
using System.Reflection;
using System.Resources;

namespace WELNEVEL.SystemEx.Localization
{
    public abstract class ATranslator<T> where T : ATranslator<T>, new()
    {
        static readonly T instance = new T();

        /// <summary>The resources that the translator's keys are looked up in.</summary>
        protected abstract ResourceManager ResourceManager { get; }

        public static string Localise(string key)
        {
            return instance.ResourceManager.GetString(key);
        }
    }
}

namespace WELNEVEL.SystemEx.Localization.XamlMarkupExtension
{
    /// <summary>A binding source whose Value is the text of Key from the translator type.</summary>
    public class TranslationData
    {
        readonly string key;
        readonly Type translator;

        public TranslationData(string key, Type translator)
        {
            this.key = key;
            this.translator = translator;
        }

        public object Value
        {
            get
            {
                var localise = translator.GetMethod("Localise", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                return localise.Invoke(null, new object[] { key });
            }
        }
    }
}
