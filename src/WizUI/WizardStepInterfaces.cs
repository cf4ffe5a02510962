using System.Xml;
using System.Xml.XPath;

namespace PelriVik.WizUI
{
    /// <summary>
    /// A page of the wizard; MainWindow shows the steps by Order and skips those that can be
    /// skipped.
    /// </summary>
    public interface IWizardStep
    {
        int Order { get; }
        string Title { get; }
        string Description { get; }
        bool CanSkipStep { get; }
        bool ShowNavigationButtons { get; }
        void StartWork();
    }

    /// <summary>
    /// A step listed in the navigation list beside the pages.
    /// </summary>
    public interface IShowInNavigationList
    {
        bool IsActive { get; set; }
        string DisplayText { get; }
    }

    /// <summary>
    /// Called each time the step is about to be shown.
    /// </summary>
    public interface IBeforeShowUI
    {
        void BeforeShow();
    }

    /// <summary>
    /// Called when the step's work has completed, before the next step is shown.
    /// </summary>
    public interface IAfterStepCompleted
    {
        void AfterStepCompleted();
    }

    /// <summary>
    /// A step that writes its part of the server's Settings.xml.
    /// </summary>
    public interface ISettingWriter
    {
        void WriteSetting(XmlDocument xdoc);
    }

    /// <summary>
    /// A step that reads its part of the installed server's Settings.xml.
    /// </summary>
    public interface ISettingReader
    {
        void ReadSettingInfo(XPathNavigator nav);
    }

    /// <summary>
    /// A step that hides the window's navigation buttons and moves on by itself.
    /// </summary>
    public interface IOverrideNavigationButton
    {
    }

    /// <summary>
    /// Called when Back leaves the step, so it can undo what it changed on the window.
    /// </summary>
    public interface INavigateToBeforeStep
    {
        void ResetToBefore();
    }
}
