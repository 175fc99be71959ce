namespace ElvoVio {
    /// <summary>
    ///   Kelas resource khusus (strongly typed) untuk pencarian string yang dilokalkan.
    /// </summary>
    // Kelas ini dibuat secara otomatis oleh kelas StronglyTypedResourceBuilder
    // melalui alat seperti ResGen atau Visual Studio.
    // Untuk menambah atau menghapus anggota, sunting berkas .ResX lalu jalankan ulang ResGen
    // dengan opsi /str, atau bangun ulang proyek VS Anda.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource1 {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource1() {
        }

        /// <summary>
        ///   Mengembalikan instans ResourceManager yang di-cache oleh kelas ini.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ElvoVio.Resource1", typeof(Resource1).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Override properti CurrentUICulture thread saat ini untuk semua
        ///   pencarian sumber daya menggunakan kelas sumber daya yang sudah dikuatkan tipenya ini.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ACut {
            get {
                object obj = ResourceManager.GetObject("ACut", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ACutA {
            get {
                object obj = ResourceManager.GetObject("ACutA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ACutB {
            get {
                object obj = ResourceManager.GetObject("ACutB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ACutC {
            get {
                object obj = ResourceManager.GetObject("ACutC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ADid {
            get {
                object obj = ResourceManager.GetObject("ADid", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ADidA {
            get {
                object obj = ResourceManager.GetObject("ADidA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ADidB {
            get {
                object obj = ResourceManager.GetObject("ADidB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ADidC {
            get {
                object obj = ResourceManager.GetObject("ADidC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AHeight {
            get {
                object obj = ResourceManager.GetObject("AHeight", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AHeightA {
            get {
                object obj = ResourceManager.GetObject("AHeightA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AHeightB {
            get {
                object obj = ResourceManager.GetObject("AHeightB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AHeightC {
            get {
                object obj = ResourceManager.GetObject("AHeightC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap CYBEVELQS {
            get {
                object obj = ResourceManager.GetObject("CYBEVELQS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AType {
            get {
                object obj = ResourceManager.GetObject("AType", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ATypeA {
            get {
                object obj = ResourceManager.GetObject("ATypeA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ATypeB {
            get {
                object obj = ResourceManager.GetObject("ATypeB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ATypeC {
            get {
                object obj = ResourceManager.GetObject("ATypeC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap AX {
            get {
                object obj = ResourceManager.GetObject("AX", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap BEAM {
            get {
                object obj = ResourceManager.GetObject("BEAM", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap COL {
            get {
                object obj = ResourceManager.GetObject("COL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap FLOOR {
            get {
                object obj = ResourceManager.GetObject("FLOOR", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap INS {
            get {
                object obj = ResourceManager.GetObject("INS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap LA {
            get {
                object obj = ResourceManager.GetObject("LA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MAS {
            get {
                object obj = ResourceManager.GetObject("MAS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MCut {
            get {
                object obj = ResourceManager.GetObject("MCut", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MDid {
            get {
                object obj = ResourceManager.GetObject("MDid", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MFull {
            get {
                object obj = ResourceManager.GetObject("MFull", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MHeight {
            get {
                object obj = ResourceManager.GetObject("MHeight", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MSum {
            get {
                object obj = ResourceManager.GetObject("MSum", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MSumA {
            get {
                object obj = ResourceManager.GetObject("MSumA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MSumB {
            get {
                object obj = ResourceManager.GetObject("MSumB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap MType {
            get {
                object obj = ResourceManager.GetObject("MType", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap PC {
            get {
                object obj = ResourceManager.GetObject("PC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap PLAS {
            get {
                object obj = ResourceManager.GetObject("PLAS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap RC {
            get {
                object obj = ResourceManager.GetObject("RC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap SLAB {
            get {
                object obj = ResourceManager.GetObject("SLAB", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap SML {
            get {
                object obj = ResourceManager.GetObject("SML", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap TA {
            get {
                object obj = ResourceManager.GetObject("TA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap TS {
            get {
                object obj = ResourceManager.GetObject("TS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS2R_PREP {
            get {
                object obj = ResourceManager.GetObject("QS2R_PREP", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS2R_AUTO {
            get {
                object obj = ResourceManager.GetObject("QS2R_AUTO", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS2R_EXPORT {
            get {
                object obj = ResourceManager.GetObject("QS2R_EXPORT", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS_EXTRU {
            get {
                object obj = ResourceManager.GetObject("QS_EXTRU", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS_MATCHOR {
            get {
                object obj = ResourceManager.GetObject("QS_MATCHOR", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS_QCLEARX {
            get {
                object obj = ResourceManager.GetObject("QS_QCLEARX", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Mencari sumber daya yang dilokalkan mencari System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap QS_EXTRA {
            get {
                object obj = ResourceManager.GetObject("QS_EXTRA", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
