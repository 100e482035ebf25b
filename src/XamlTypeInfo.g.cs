namespace WelnoVik.ScorpioPlayer2027_XamlTypeInfo
{
    /// <summary>
    /// Answers XAML's type lookups for this assembly's own XAML types and hands every other name
    /// to WinUI's own metadata provider.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal partial class XamlTypeInfoProvider
    {
        private readonly global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new();
        private readonly global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new();
        private global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider _otherProvider;

        // Index i of the name table and of the type table describe the same type.
        private static readonly string[] _typeNameTable =
        {
            "Object",
            "Microsoft.UI.Xaml.Controls.Page",
            "Microsoft.UI.Xaml.Window",
            "WelnoVik.ScorpioPlayer2027Page",
            "WelnoVik.MainWindow",
            "WelnoVik.FuncConverter",
            "WelnoVik.ScorpioPlayer2027FileItem",
            "WelnoVik.ScorpioPlayer2027HomeItem",
        };
        private static readonly global::System.Type[] _typeTable =
        {
            typeof(global::System.Object),
            typeof(global::Microsoft.UI.Xaml.Controls.Page),
            typeof(global::Microsoft.UI.Xaml.Window),
            typeof(global::WelnoVik.ScorpioPlayer2027Page),
            typeof(global::WelnoVik.MainWindow),
            typeof(global::WelnoVik.FuncConverter),
            typeof(global::WelnoVik.ScorpioPlayer2027FileItem),
            typeof(global::WelnoVik.ScorpioPlayer2027HomeItem),
        };

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out var xamlType)) return xamlType;
                xamlType = CreateXamlType(global::System.Array.IndexOf(_typeTable, type)) ?? OtherProvider.GetXamlType(type);
                if (xamlType != null) _xamlTypeCacheByType[type] = xamlType;
                return xamlType;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out var xamlType)) return xamlType;
                xamlType = CreateXamlType(global::System.Array.IndexOf(_typeNameTable, typeName)) ?? OtherProvider.GetXamlType(typeName);
                if (xamlType != null) _xamlTypeCacheByName[typeName] = xamlType;
                return xamlType;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider OtherProvider =>
            _otherProvider ??= new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            switch (typeIndex)
            {
                case 0: case 1: case 2:
                    return new XamlSystemBaseType(_typeNameTable[typeIndex], _typeTable[typeIndex]);
                case 3:
                    return new XamlUserType(_typeNameTable[3], _typeTable[3], GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"), () => new global::WelnoVik.ScorpioPlayer2027Page());
                case 4:
                    return new XamlUserType(_typeNameTable[4], _typeTable[4], GetXamlTypeByName("Microsoft.UI.Xaml.Window"), () => new global::WelnoVik.MainWindow());
                case 5: case 6: case 7:
                    return new XamlUserType(_typeNameTable[typeIndex], _typeTable[typeIndex], GetXamlTypeByName("Object"), () => global::System.Activator.CreateInstance(_typeTable[typeIndex]));
            }
            return null;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.ScorpioPlayer2027VtableClasses.WelnoVik_ScorpioPlayer2027_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails))]
    internal class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        private readonly string _fullName;
        private readonly global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName => _fullName;
        public global::System.Type UnderlyingType => _underlyingType;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => null;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty => null;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) => null;
        public virtual bool IsArray => false;
        public virtual bool IsCollection => false;
        public virtual bool IsConstructible => false;
        public virtual bool IsDictionary => false;
        public virtual bool IsMarkupExtension => false;
        public virtual bool IsBindable => false;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType ItemType => null;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType KeyType => null;
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType => null;
        public virtual object ActivateInstance() => throw new global::System.NotImplementedException();
        public virtual void AddToMap(object instance, object key, object item) => throw new global::System.NotImplementedException();
        public virtual void AddToVector(object instance, object item) => throw new global::System.NotImplementedException();
        public virtual void RunInitializer() => throw new global::System.NotImplementedException();
        public virtual object CreateFromString(string input) => throw new global::System.NotImplementedException();
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal class XamlUserType : XamlSystemBaseType
    {
        private readonly global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;
        private readonly global::System.Func<object> _activator;

        public XamlUserType(string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType, global::System.Func<object> activator)
            : base(fullName, fullType)
        {
            _baseType = baseType;
            _activator = activator;
        }

        public override global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => _baseType;
        public override bool IsConstructible => _activator != null;
        public override object ActivateInstance() => _activator();
        // Static constructors of the type run on first use; nothing else to initialise.
        public override void RunInitializer() => global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);
    }
}
