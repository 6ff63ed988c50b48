// Stand-in for the NMF.Expressions package, which is not served here: only the members ElleZo calls.
// Instead of NMF's incremental evaluation, the whole expression is evaluated again whenever a
// collection or object it reads from (one that needs no lambda parameter to reach) reports a
// change, or an item of such a collection changes one of its properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;

namespace NMF.Expressions
{
    public interface INotifyValue<out T>
    {
        T Value { get; }

        event EventHandler<ValueChangedEventArgs> ValueChanged;
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    public static class Observable
    {
        public static INotifyValue<T> Expression<T>(Expression<Func<T>> expression)
        {
            return new ObservingExpression<T>(expression ?? throw new ArgumentNullException(nameof(expression)));
        }
    }

    internal sealed class ObservingExpression<T> : INotifyValue<T>
    {
        private readonly Func<T> evaluate;
        private readonly HashSet<INotifyPropertyChanged> observedItems = new();
        private readonly List<IEnumerable> observedCollections = new();

        public ObservingExpression(Expression<Func<T>> expression)
        {
            evaluate = expression.Compile();
            // Sources are looked up and subscribed once, here; if a member later yields another
            // collection or object, this stub keeps watching the old one and misses the new one,
            // whereas NMF rebinds to the new value.
            new SourceFinder(this).Visit(expression.Body);
            Value = evaluate();
        }

        public T Value { get; private set; }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        private void Observe(object source)
        {
            if (source is INotifyCollectionChanged collection && source is IEnumerable enumerable)
            {
                observedCollections.Add(enumerable);
                collection.CollectionChanged += (_, _) =>
                {
                    ObserveItems();
                    Refresh();
                };
                ObserveItems();
            }
            else if (source is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged += HandleChange;
            }
        }

        private void ObserveItems()
        {
            foreach (var item in observedItems)
            {
                item.PropertyChanged -= HandleChange;
            }

            observedItems.Clear();
            foreach (var collection in observedCollections)
            {
                foreach (var item in collection)
                {
                    if (item is INotifyPropertyChanged notifyPropertyChanged && observedItems.Add(notifyPropertyChanged))
                    {
                        notifyPropertyChanged.PropertyChanged += HandleChange;
                    }
                }
            }
        }

        private void HandleChange(object sender, PropertyChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            var oldValue = Value;
            var newValue = evaluate();
            if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
            {
                return;
            }

            Value = newValue;
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(oldValue, newValue));
        }

        /// <summary>
        /// Observes the member values the expression reads that can be had without a lambda parameter.
        /// </summary>
        private sealed class SourceFinder : ExpressionVisitor
        {
            private readonly ObservingExpression<T> owner;

            public SourceFinder(ObservingExpression<T> owner) => this.owner = owner;

            protected override Expression VisitMember(MemberExpression node)
            {
                if ((typeof(INotifyCollectionChanged).IsAssignableFrom(node.Type) || typeof(INotifyPropertyChanged).IsAssignableFrom(node.Type))
                    && !ParameterFinder.UsesParameter(node))
                {
                    owner.Observe(System.Linq.Expressions.Expression.Lambda<Func<object>>(
                        System.Linq.Expressions.Expression.Convert(node, typeof(object))).Compile()());
                }

                return base.VisitMember(node);
            }
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            private bool found;

            public static bool UsesParameter(Expression expression)
            {
                var finder = new ParameterFinder();
                finder.Visit(expression);
                return finder.found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                found = true;
                return node;
            }
        }
    }
}
