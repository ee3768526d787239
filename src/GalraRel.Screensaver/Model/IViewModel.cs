/*
 * Defines what a screensaver window and its news panels read from the channel's view model:
 * brushes for the dark and light colour scheme, layout widths, logo and home addresses, and a
 * settable article count. Windows subscribe to three events to learn when the model has finished
 * initialising, when a new article arrives and when the new-article count changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// What a screensaver window and its news panels read from the channel's view model.
    /// </summary>
    public interface IViewModel : IDisposable
    {
        Brush FGColorDark { get; }

        Brush BGColorDark { get; }

        Brush BGColorLight { get; }

        Brush CounterColorDark { get; }

        Brush CounterColorLight { get; }

        Brush ShareHoverColor { get; }

        SolidColorBrush LogoBackground { get; }

        List<string> TopGridWidths { get; }

        string HomeUrl { get; }

        string SplashLogoUrl { get; }

        string LogoUrl { get; }

        int ViewArticleCount { get; set; }

        event EventHandler<NewArticleEventArgs> OnNewArticle;

        event EventHandler<NewArticleCountChangedEventArgs> OnNewArticleCountChanged;

        event EventHandler ViewModelInitialised;
    }
}
