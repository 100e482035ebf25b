using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using static System.Runtime.InteropServices.ComWrappers;
using Microsoft.UI.Xaml;
using WinRT;
namespace WinRT.ScorpioPlayer2027VtableClasses
{
    internal sealed class WelnoVik_ScorpioPlayer2027Page_ScorpioPlayer2027Page_obj18_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_ScorpioPlayer2027_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_ScorpioPlayer2027PageViewModelWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                Vtable = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_ScorpioPlayer2027_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_ScorpioPlayer2027_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
        };
    }
    internal sealed class WelnoVik_ScorpioPlayer2027PageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces() => new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
            },
            new ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
        };
    }
}
