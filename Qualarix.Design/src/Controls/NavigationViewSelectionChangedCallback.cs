namespace Qualarix.Design.Controls;

/// <summary>
/// 导航视图选中项改变时的回调.
/// </summary>
/// <param name="sender">事件发起者.</param>
/// <param name="args">事件数据.</param>
public delegate void NavigationViewSelectionChangedCallback(NavigationView sender, NavigationViewSelectionChangedEventArgs args);
