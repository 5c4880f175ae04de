/*
 * Declares factory and host pairs for three auxiliary windows: recent workspaces, guide builder
 * and pinned still references. Each factory builds a host from a context or state object. Each
 * host raises Closed, has a settable Owner and a read-only DialogOwner, and can be brought to
 * front or closed. Only the guide builder host syncs selection, and only the pinned reference host
 * takes updated state.
 */
using System.Windows;
using Dallario.Models;
using Microsoft.Win32;

namespace Dallario;

internal interface IRecentWorkspaceWindowFactory
{
    IRecentWorkspaceWindowHost Create(RecentWorkspaceWindowContext context);
}

internal interface IRecentWorkspaceWindowHost
{
    event EventHandler Closed;
    Window? Owner { get; set; }
    Window? DialogOwner { get; }
    void BringToFront();
    void Close();
}

internal interface IGuideBuilderWindowFactory
{
    IGuideBuilderWindowHost Create(GuideBuilderWindowContext context);
}

internal interface IGuideBuilderWindowHost
{
    event EventHandler Closed;
    Window? Owner { get; set; }
    Window? DialogOwner { get; }
    void SyncSelection();
    void BringToFront();
    void Close();
}

internal interface IPinnedStillReferenceWindowFactory
{
    IPinnedStillReferenceWindowHost Create(PinnedStillReferenceWindowState state);
}

internal interface IPinnedStillReferenceWindowHost
{
    event EventHandler Closed;
    Window? Owner { get; set; }
    Window? DialogOwner { get; }
    void UpdateState(PinnedStillReferenceWindowState state);
    void BringToFront();
    void Close();
}
