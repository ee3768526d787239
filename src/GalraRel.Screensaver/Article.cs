using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Utils;

[Serializable]
[XmlRoot(Namespace = "", IsNullable = false)]
[XmlType(AnonymousType = true)]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
public class article : IComparable, ICloneable, IDisposable
{
    private string headlineField;
    private string urlField;
    private string largeImageField;
    private string smallImageField;
    private string videoField;
    
    private string idField;
    private int orderField = 0;

    private bool _isValidated = false;

    [XmlIgnore]
    public bool IsLargeImageCached = false;
    [XmlIgnore]
    public bool IsSmallImageCached = false;
    [XmlIgnore]
    public string LargeImageCachePath;
    [XmlIgnore]
    public string SmallImageCachePath;
    [XmlIgnore]
    public bool MarkedForDelete = false;

    [XmlIgnore]
    public TimeSpan VideoPosition = TimeSpan.FromSeconds(0);

    public article()
    {
        IsCurrentlyVisible = false;
        _isValidated = false;
        IsCached = false;
        IsNew = false;
        IsLoadedFromCache = false;
        age = 0;
        MarkedForDelete = false;
    }

    [XmlIgnore]
    public bool IsNew { get; set; }

    [XmlIgnore]
    public BitmapImage LargeBitmap { get; set; }

    [XmlIgnore]
    public BitmapImage SmallBitmap { get; set; }

    [XmlIgnore]
    public bool IsLoadedFromCache { get; set; }

    [XmlIgnore]
    public bool IsCurrentlyVisible { get; set; }

    [XmlIgnore]
    public bool IsValidated
    {
        get
        {
            return _isValidated && LargeBitmap != null && SmallBitmap != null;
        }
        set
        {
            _isValidated = value && LargeBitmap != null && SmallBitmap != null;
        }
    }

    [XmlIgnore]
    public bool IsCached { get; set; }
    public string LargeImageUrl { get; set; }
    public string SmallImageUrl { get; set; }
    
    public long timestamp { get; set; }
    
    public int age { get; set; }

    #region ICloneable
    public object Clone()
    {
        try
        {
            article a = new article();

            a.headline = this.headline;
            a.id = this.id;
            a.IsNew = this.IsNew;
            a.timestamp = this.timestamp;
            a.age = this.age;
            a.IsLoadedFromCache = this.IsLoadedFromCache;

            a.largeImage = this.largeImage;
            a.LargeBitmap = this.LargeBitmap.Clone();
            a.LargeBitmap.Freeze();
            a.IsLargeImageCached = this.IsLargeImageCached;
            a.LargeImageCachePath = this.LargeImageCachePath;
            a.LargeImageUrl = this.LargeImageUrl;

            a.smallImage = this.smallImage;
            a.SmallBitmap = this.SmallBitmap.Clone();
            a.SmallBitmap.Freeze();
            a.IsSmallImageCached = this.IsSmallImageCached;
            a.SmallImageCachePath = this.SmallImageCachePath;
            a.SmallImageUrl = this.SmallImageUrl;
            a.IsCached = this.IsCached;
            a.MarkedForDelete = this.MarkedForDelete;

            a.IsCurrentlyVisible = this.IsCurrentlyVisible;
            a.url = this.url;
            a._isValidated = this._isValidated;
            a.video = this.video;

            a.VideoPosition = this.VideoPosition;

            a.order = this.order;

            return a;
        }
        catch (Exception e)
        {
            LogWriter.Instance.WriteToLog(e.Message, false);
            LogWriter.Instance.WriteToLog(e.StackTrace, false);

            return null;
        }

    }
    #endregion

    #region IComparable
    public int CompareTo(object obj)
    {
        if (obj == null) 
            return 1;

        article otherArticle = obj as article;
        if (otherArticle != null)
            return this.order.CompareTo(otherArticle.order);
        else
            throw new ArgumentException("Object is not an article");
    }
    #endregion

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void SmallBitmap_DownloadCompleted(object sender, EventArgs e)
    {

        BitmapImage source = (BitmapImage)sender;
        source.Freeze();

        BitmapEncoder encoder = Utils.GetEncoder(smallImage);
        if (encoder != null)
        {
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (FileStream fs = new FileStream(SmallImageCachePath, FileMode.Create))
            {
                encoder.Save(fs);
            }
            IsSmallImageCached = true;
        }

    }

    private void LargeBitmap_DownloadCompleted(object sender, EventArgs e)
    {
        BitmapImage source = (BitmapImage)sender;
        source.Freeze();

        BitmapEncoder encoder = Utils.GetEncoder(largeImage);
        if (encoder != null)
        {
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (FileStream fs = new FileStream(LargeImageCachePath, FileMode.Create))
            {
                encoder.Save(fs);
            }
            IsLargeImageCached = true;
        }
    }

    public virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            LargeBitmap = null;
            SmallBitmap = null;
        }
    }
    #endregion

    [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string headline {
        get {
            return this.headlineField;
        }
        set {
            this.headlineField = value;
        }
    }
    
    [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="anyURI")]
    public string url {
        get {
            return this.urlField;
        }
        set {
            this.urlField = value;
        }
    }
    
    [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="anyURI")]
    public string largeImage {
        get {
            return this.largeImageField;
        }
        set {
            this.largeImageField = value;
        }
    }
    
    [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "anyURI")]
    public string smallImage
    {
        get
        {
            return this.smallImageField;
        }
        set
        {
            this.smallImageField = value;
        }
    }

    [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "anyURI")]
    public string video
    {
        get
        {
            return this.videoField;
        }
        set
        {
            this.videoField = value;
        }
    }

    [XmlAttribute()]
    public string id {
        get {
            return this.idField;
        }
        set {
            this.idField = value;
        }
    }
    
    [XmlAttribute()]
    public int order {
        get {
            return this.orderField;
        }
        set {
            this.orderField = value;
        }
    }
}
