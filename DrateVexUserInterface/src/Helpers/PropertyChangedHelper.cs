/*
 * Raises INotifyPropertyChanged notifications from a property name string or from prebuilt args,
 * where CreateArgs takes the name from a lambda such as x => x.Count so the args can be built once
 * and reused.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace DrateVex.UserInterface.Helpers {
  public abstract class PropertyChangedHelper : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged (string name) {
      var args = new PropertyChangedEventArgs (name);
      OnPropertyChanged (args);
    }

    /// <summary>
    /// With no subscribers the event is null, so the ?. makes raising it do nothing.
    /// </summary>
    public void OnPropertyChanged (PropertyChangedEventArgs args) => PropertyChanged?.Invoke (this, args);

    public static PropertyChangedEventArgs CreateArgs<T> (Expression<Func<T, object>> propertyExpression) =>
      new PropertyChangedEventArgs (GetNameFromLambda (propertyExpression));

    private static string GetNameFromLambda<T> (Expression<Func<T, object>> propertyExpression) {
      // Value-type properties are boxed to object, so the body is a Convert UnaryExpression
      // wrapping the member access.
      var memberExpression = propertyExpression.Body is UnaryExpression
        ? ((UnaryExpression) propertyExpression.Body).Operand as MemberExpression
        : propertyExpression.Body as MemberExpression;

      var propertyInfo = memberExpression.Member as PropertyInfo;
      return propertyInfo.Name;
    }
  }
}
