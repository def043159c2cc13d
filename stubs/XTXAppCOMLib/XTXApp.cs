// Stand-in for the CA key vendor's COM interop assembly (XTXAppCOMLib): the declaration of the XTXApp interface
// as galriRio's CAHelper calls it. The object itself is made by CoCreateInstance in the native libole32.so
// stand-in (stubs/native), whose vtable MUST follow this order. Do not reorder.
//
// IUnknown-based, PreserveSig off: every method is  HRESULT (*)(void *this, <args>, <ret> *retval)
// strings in = BSTR, string out = BSTR*, int = int32, short = int16, bool out = VARIANT_BOOL* (-1 true, 0 false).
// vtable slot (0..2 are QueryInterface, AddRef, Release):
//   3  SetUserConfig(int type, BSTR config)                      -> VARIANT_BOOL
//   4  SOF_VerifySignedData(BSTR cert, BSTR inData, BSTR sign)    -> VARIANT_BOOL
//   5  SOF_Login(BSTR certId, BSTR pin)                           -> VARIANT_BOOL
//   6  SOF_GetRetryCount(BSTR certId)                             -> int
//   7  SOF_ExportUserCert(BSTR certId)                            -> BSTR
//   8  SOF_ExportExChangeUserCert(BSTR certId)                    -> BSTR
//   9  SOF_GetCertInfo(BSTR cert, short type)                     -> BSTR
//   10 GetDeviceInfo(BSTR certId, int type)                       -> BSTR
//   11 SOF_SignData(BSTR certId, BSTR inData)                     -> BSTR
//   12 SOF_GetUserList()                                          -> BSTR
// IID (QueryInterface must accept it): B85A5016-48CE-44E7-B34E-B2C7210EEA65
// CLSID that CAHelper creates: 3F367B74-92D9-4C5E-AB93-234F8A91D5E6
using System.Runtime.InteropServices;

namespace XTXAppCOMLib
{
    [ComImport, Guid("B85A5016-48CE-44E7-B34E-B2C7210EEA65"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface XTXApp
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool SetUserConfig(int type, [MarshalAs(UnmanagedType.BStr)] string strConfig);
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool SOF_VerifySignedData([MarshalAs(UnmanagedType.BStr)] string strCert, [MarshalAs(UnmanagedType.BStr)] string strInData, [MarshalAs(UnmanagedType.BStr)] string strSignValue);
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool SOF_Login([MarshalAs(UnmanagedType.BStr)] string strCertID, [MarshalAs(UnmanagedType.BStr)] string strPin);
        int SOF_GetRetryCount([MarshalAs(UnmanagedType.BStr)] string strCertID);
        [return: MarshalAs(UnmanagedType.BStr)]
        string SOF_ExportUserCert([MarshalAs(UnmanagedType.BStr)] string strCertID);
        [return: MarshalAs(UnmanagedType.BStr)]
        string SOF_ExportExChangeUserCert([MarshalAs(UnmanagedType.BStr)] string strCertID);
        [return: MarshalAs(UnmanagedType.BStr)]
        string SOF_GetCertInfo([MarshalAs(UnmanagedType.BStr)] string strCert, short type);
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDeviceInfo([MarshalAs(UnmanagedType.BStr)] string strCertID, int type);
        [return: MarshalAs(UnmanagedType.BStr)]
        string SOF_SignData([MarshalAs(UnmanagedType.BStr)] string strCertID, [MarshalAs(UnmanagedType.BStr)] string strInData);
        [return: MarshalAs(UnmanagedType.BStr)]
        string SOF_GetUserList();
    }
}
