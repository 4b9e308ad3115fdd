// Stand-in for the maker's Misc library, which no registry serves: only the members this project calls.
using System.ComponentModel;
using System.Reflection;

namespace Misc
{
    public static class BindingOperations
    {
        /// <summary>
        /// Copies the source's property into the target's (a private setter too), now and at each
        /// PropertyChanged of that property.
        /// </summary>
        public static void SetBinding(INotifyPropertyChanged source, string sourcePath, object target, string targetPath)
        {
            PropertyInfo sourceProperty = source.GetType().GetProperty(sourcePath);
            PropertyInfo targetProperty = target.GetType().GetProperty(targetPath);
            void update() => targetProperty.SetValue(target, sourceProperty.GetValue(source));
            source.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == sourcePath)
                    update();
            };
            update();
        }
    }
}
