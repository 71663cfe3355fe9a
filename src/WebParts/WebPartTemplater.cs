using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.ComponentModel;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

namespace UsersADBrowser.WebParts
{
    /// <summary>
    /// WebPartTemplater is an abstract WebPart class that supports 
    /// ASP.NET User Control templates (.ascx files) for output. 
    /// </summary>
    [XmlRoot(Namespace = "UsersADBrowser")]
    public abstract class WebPartTemplater : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region Properties

        // path of SharePoint system template directory where user control templates reside
        private const string _wpTmplPath = "~/_controltemplates/";

        private string _wpDirName;

        private string _templateFileName;

        private SPWebPartManager _wpManager;

        [Browsable(false)]
        public string WPDirName
        {
            get { return _wpDirName; }
            set { _wpDirName = value; }
        }

        [Browsable(false)]
        public string TemplateFileName
        {
            get { return _templateFileName; }
            set { _templateFileName = value; }
        }

        [Browsable(false)]
        public string TemplateRootPath
        {
            get { return _wpTmplPath; }
        }

        /// <summary>
        /// Starts empty rather than null so the Length check in RenderContents never throws, and
        /// messages can be appended without a null test.
        /// </summary>
        private string _exception = "";
        [Browsable(false)]
        public string WPException
        {
            get { return _exception; }
            set { _exception = value;}
        }

        [Browsable(false)]
        protected SPWebPartManager CurrentWebPartManager
        {
            get { return _wpManager; }
        }
        #endregion

        /// <summary>
        /// WebPart Sequence
        /// 
        /// 1 : Load User Control Template
        /// 2 : Override this method to initialize your controls from the 
        ///     created User Control or other configuration here
        /// 3 : Render controls...
        /// </summary>
        protected override void CreateChildControls()
        {
            // Cached before the template loads so InitControls can reach it through
            // CurrentWebPartManager; the cast throws if the page's manager is not an
            // SPWebPartManager.
            _wpManager = (SPWebPartManager)WebPartManager.GetCurrentWebPartManager(this.Page);

            //load web part template located under _controltemplates folder
            Control ctrl = LoadWPTemplate();

            // A null template means an error was already recorded in WPException, so InitControls
            // is skipped and only the error is shown.
            if (ctrl != null)
            {
                //initializes web part controls (datasource, sorting, etc.)
                InitControls(ctrl);
            }
        }

        /// <summary>
        /// Initializes the Web Part controls loaded from  template.   
        /// </summary>
        /// <seealso cref="CreateChildControls" />
        protected abstract void InitControls(System.Web.UI.Control ctrl);
        
        /// <summary>
        /// Internal call that handles the loading of an ASCX template that is the emitted 
        /// to the output for the Web Part.
        /// </summary>
        /// <seealso cref="CreateChildControls" />
        protected Control LoadWPTemplate()
        {
            Control ctl = null;

            try
            {
                //check to make sure user has access to _controltemplates directory
                string templatePath = Page.Request.MapPath(_wpTmplPath);
                try
                {
                    // The listing is discarded; the call only probes access, so an unreadable
                    // folder is reported as a permissions message rather than a generic load
                    // failure.
                    System.IO.Directory.GetFiles(templatePath);
                }
                catch (Exception ex)
                {
                    this.WPException += String.Format("No access to templates directory : {0}", ex.Message);
                    return null;
                }

                // Path is "~/_controltemplates/" + WPDirName + "/" + TemplateFileName, e.g.
                // "~/_controltemplates/Users/Browser.ascx"; a null name leaves that segment empty
                // and LoadControl fails, which the outer catch reports.
                ctl = Page.LoadControl(_wpTmplPath + WPDirName + "/" + TemplateFileName);
                Controls.Add(ctl);
            }
            catch (Exception ex)
            {
                WPException += "Cannot load controls in WebPart: " + ex.Message;
                return null;
            }
            finally
            {
                // Runs whether the template loaded or failed, so the base class still marks child
                // controls as created and they are not rebuilt on a later call in the same
                // request.
                base.CreateChildControls();
            }
            return ctl;
        }

        /// <summary>
        /// Searches for a control loaded from LoadWPTemplate()
        /// with a specific name that corresponds to ControlID in the HTML markup
        /// </summary>
        /// <param name="ctl">User control</param>
        /// <param name="controlID">ControlID in HTML file if GridView, DetailsView, etc</param>
        /// <returns>Control from file</returns>
        protected Control GetControl(Control ctl, string controlID)
        {
            // Returns null when no control has that ID, so callers must check before use.
            return ctl.FindControl(controlID);
        }

        /// <summary>
        /// Called to render the contents of the Web Part 
        /// to the client. This method call happens after
        /// CreateChildControls, so it should merely take all of the
        /// child controls and write or render them to output.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            try
            {
                base.RenderContents(writer);
            }
            catch (Exception e)
            {
                // The rendering exception is swallowed so a failing component shows its message
                // instead of breaking the whole page.
                WPException += "Error rendering WebPart: " + e.Message;
            }
            finally
            {
               // Errors from template loading and from rendering both accumulate here, so one red
               // block on the page lists every message from this request.
               if (WPException.Length > 0)
               {
                   writer.WriteLine("<font color=red><b>Error: " +
                                   WPException + "</b></font>");
               }
            }
        }
    } //end class
}
