using System.Xml.Serialization;


/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.laika42.com/schemas/visualinstaller/updateinfo/1.0")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.laika42.com/schemas/visualinstaller/updateinfo/1.0", IsNullable=false)]
public partial class VisualInstallerUpdateInfo {
    
    private string versionField;
    
    private string nameField;
    
    private string descriptionField;
    
    private string updateInfoField;
    
    private string downloadUrlField;
    
    private int downloadSizeField;
    
    /// <remarks/>
    public string Version {
        get {
            return this.versionField;
        }
        set {
            this.versionField = value;
        }
    }
    
    /// <remarks/>
    public string Name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    /// <remarks/>
    public string Description {
        get {
            return this.descriptionField;
        }
        set {
            this.descriptionField = value;
        }
    }
    
    /// <remarks/>
    public string UpdateInfo {
        get {
            return this.updateInfoField;
        }
        set {
            this.updateInfoField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
    public string DownloadUrl {
        get {
            return this.downloadUrlField;
        }
        set {
            this.downloadUrlField = value;
        }
    }
    
    /// <remarks/>
    public int DownloadSize {
        get {
            return this.downloadSizeField;
        }
        set {
            this.downloadSizeField = value;
        }
    }
}
