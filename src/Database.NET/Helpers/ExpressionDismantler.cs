/*
 * Translates a row predicate such as e => e.Age >= 18 && e.Age <= 65 into OperationInfo filters,
 * and builds equality predicates back from such filters. GetExpressions walks the tree
 * recursively: comparisons against a constant or an evaluable call, bool properties and Contains
 * look-ups become flat operations, each side of an || becomes an Or operation with its own list,
 * and at the end of every call lower and upper bounds on one field are merged into ranges.
 * OrganizeOperations then pushes each level's And terms into every Or branch, giving one Or group
 * per alternative, which GetOperations unwraps when only one remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Database.NET.Helpers
{
    internal static class ExpressionDismantler
    {
        /// <summary>
        /// Returns the plain And list of filters when the predicate has no ||, otherwise a list of
        /// Or operations whose SubOperations each hold one complete alternative. Example: e.A == 1
        /// gives [A Equal 1]; e.A == 1 || e.B == 2 gives [Or{A Equal 1}, Or{B Equal 2}].
        /// </summary>
        public static List<OperationInfo> GetOperations<TSource>(Expression<Func<TSource, bool>> predicate)
        {
            var operations = new List<OperationInfo>();

            GetExpressions(predicate.Body, operations);

            var finalOperations = new List<OperationInfo>();
            OrganizeOperations(finalOperations, operations);

            // Without any || the organizer wraps everything in one Or group, so it is unwrapped
            // here and callers get the And list directly.
            if (finalOperations.Count == 1)
            {
                finalOperations = finalOperations[0].SubOperations;
            }

            return finalOperations;
        }

        /// <summary>
        /// Distributes the And terms of one level into each of its Or branches and recurses,
        /// appending a finished Or group to finalOperations at every level that has no further Or.
        /// Example: [A==1, Or{B==2}, Or{C==3}] yields Or{B==2, A==1} and Or{C==3, A==1}. The
        /// sub-lists are changed in place, since SubOperations is a List reference even though
        /// OperationInfo is a struct.
        /// </summary>
        private static void OrganizeOperations(List<OperationInfo> finalOperations, List<OperationInfo> operations)
        {
            // Computed before the loop so every Or branch of this level receives the same And
            // terms.
            var operationsToAdd = operations.Where(o => o.Type != OperationType.Or).ToList();
            var hasOr = false;

            foreach (var operation in operations)
            {
                if (operation.Type == OperationType.Or)
                {
                    hasOr = true;
                    // Adding the sibling And terms before recursing carries them down into nested
                    // Or groups as well.
                    operation.SubOperations.AddRange(operationsToAdd);
                    OrganizeOperations(finalOperations, operation.SubOperations);
                }
            }

            // A level with no Or is a complete alternative; without this step plain And terms
            // would never reach finalOperations.
            if (!hasOr)
            {
                var orOpInfo = new OperationInfo
                {
                    Type = OperationType.Or,
                    SubOperations = operationsToAdd
                };

                finalOperations.Add(orOpInfo);
            }
        }

        /// <summary>
        /// Reads exp1 as a field of the row and exp2 as its value, returning false when either side
        /// does not fit so the caller can try the operands swapped. Only a literal constant or a
        /// method call that can be evaluated without the row counts as a value; any other form,
        /// such as a captured local read through its closure, returns false.
        /// </summary>
        private static bool GetBinaryOperation(Expression exp1, Expression exp2, out OperationInfo operation)
        {
            operation = new OperationInfo();

            // only a member of the row itself names a field (e.Customer.Id is the related entity's, not e.Id)
            if (exp1 is MemberExpression { Expression: ParameterExpression } me)
            {
                operation.FieldName = me.Member.Name;

                // A constant is used as it stands, so e.Age > 5 gives Value 5.
                if (exp2 is ConstantExpression ce)
                {
                    operation.Value = ce.Value;  
                    return true;
                }
                else if (exp2 is MethodCallExpression methodCall)
                {
                    // validate that the argument doesn't refer the the arugment of our where expression (i.e.: {e => e.Id== e.Id} we don't want this)
                    foreach (var item in methodCall.Arguments)
                    {
                        // A call that takes the row parameter itself (matched by name) depends on
                        // the row, so it cannot be evaluated once here.
                        if (item.NodeType == ExpressionType.Parameter && ((ParameterExpression)item).Name == ((ParameterExpression)((MemberExpression)exp1).Expression).Name)
                            return false;
                    }

                    try
                    {
                        // The call is wrapped in a parameterless lambda, compiled and invoked
                        // once, so e.Date == DateTime.Today.AddDays(1) is filtered on the
                        // resulting date.
                        var getterLambda = Expression.Lambda(methodCall);

                        var getter = getterLambda.Compile();

                        // No need to check if the arguments refers to our input variable since we've already validated this above
                        // (i.e.: {Where(..., .., GetValue(e.Id))} would not get to this point because we returned before doing so

                        operation.Value = getter.DynamicInvoke();
                        return true;
                    }
                    catch
                    {
                        // A call that fails to compile or throws when run produces no operation
                        // rather than an error.
                        return false;
                    }
                }
            }

            return false;
        }

        private static void CreateOrOperation(Expression expression, List<OperationInfo> operations)
        {
            var subOperations = new List<OperationInfo>();
            var operation = new OperationInfo
            {
                Type = OperationType.Or,
                SubOperations = subOperations
            };

            operations.Add(operation);

            GetExpressions(expression, subOperations);
        }

        /// <summary>
        /// Appends the operations read from one expression to the given list; And operands share
        /// the caller's list, while each side of || gets a new list. The range-merging pass at the
        /// end runs on each call's list, so it runs again on the outer list after every And
        /// operand.
        /// </summary>
        private static void GetExpressions(Expression expression, List<OperationInfo> operations)
        {
            if (expression is BinaryExpression be)
            {
                switch (be.NodeType)
                {
                    // Both operands add to the same list, which flattens a && b && c into one
                    // level.
                    case ExpressionType.AndAlso:
                    case ExpressionType.And:
                        GetExpressions(be.Left, operations);
                        GetExpressions(be.Right, operations);
                        break;

                    case ExpressionType.Equal:
                    case ExpressionType.GreaterThan:
                    case ExpressionType.GreaterThanOrEqual:
                    case ExpressionType.LessThan:
                    case ExpressionType.LessThanOrEqual:
                    case ExpressionType.NotEqual:

                        // The field is tried on the left first (e.Age > 5), then on the right; a
                        // comparison that fits neither way adds nothing.
                        if (GetBinaryOperation(be.Left, be.Right, out var operation))
                        {
                            // The cast keeps ExpressionType's numeric value, so it lands on the
                            // OperationType member with that same number.
                            operation.Type = (OperationType)be.NodeType;
                            operations.Add(operation);
                        }
                        else if (GetBinaryOperation(be.Right, be.Left, out operation))
                        {
                            // the value stands on the left (5 < e.Age): the operator turns round with the operands
                            operation.Type = be.NodeType switch
                            {
                                ExpressionType.GreaterThan => OperationType.LessThan,
                                ExpressionType.GreaterThanOrEqual => OperationType.LessThanOrEqual,
                                ExpressionType.LessThan => OperationType.GreaterThan,
                                ExpressionType.LessThanOrEqual => OperationType.GreaterThanOrEqual,
                                _ => (OperationType)be.NodeType
                            };
                            operations.Add(operation);
                        }
                        break;

                    // Each side becomes its own Or entry; a && inside a side stays in that side's
                    // list until OrganizeOperations distributes the outer terms into it.
                    case ExpressionType.Or:
                    case ExpressionType.OrElse:
                        CreateOrOperation(be.Left, operations);
                        CreateOrOperation(be.Right, operations);
                        break;

                    default:
                        // Any other binary operator, such as ExclusiveOr, throws instead of being
                        // skipped.
                        throw new Exception("Unknown operator");
                }
            }
            else if (expression is MemberExpression { Expression: not ParameterExpression })
            {
                // a captured bool or a related entity's bool is left to the predicate
            }
            else if (expression is MemberExpression memberExpression)
            {
                // A bare bool property of the row (e => e.IsActive) reads as Equal true; the cast
                // requires the member to be a property.
                var propertyInfo = (PropertyInfo)memberExpression.Member;

                operations.Add(new OperationInfo
                {
                    FieldName = propertyInfo.Name,
                    Value = true,
                    Type = OperationType.Equal
                });
            }
            else
            {
                MethodCallExpression methodExpression = null;
                bool negate = false;

                if (expression is MethodCallExpression mce)
                {
                    methodExpression = mce;
                }
                else if (expression is UnaryExpression ue)
                {
                    // A negated bool property of the row (!e.IsDeleted) becomes Equal false.
                    if (expression.NodeType == ExpressionType.Not && ue.Operand is MemberExpression { Expression: ParameterExpression })
                    {
                        var memberInfo = ((MemberExpression)ue.Operand).Member;
                        operations.Add(new OperationInfo
                        {
                            FieldName = memberInfo.Name,
                            Type = OperationType.Equal,
                            Value = false
                        });
                    }
                    else
                    {
                        // a negated comparison (!(e.Age == 3)) is left to the predicate
                        methodExpression = ue.Operand as MethodCallExpression;
                        // The flag turns a negated look-up (!ids.Contains(e.Id)) into NotIn below;
                        // if the operand is not a method call nothing is added.
                        negate = true;
                    }
                }
                else
                {
                    // Other expression kinds, such as a constant true body, throw.
                    throw new Exception("Unknown expression type");
                }

                // A method other than Contains or Any, or one whose searched item is not a row
                // field, adds nothing.
                if (methodExpression != null)
                {
                    // a look-up only when a field of the row is sought in a collection (e.Name.Contains("x") tests the row's own value)
                    if ((methodExpression.Method.Name == "Contains" || methodExpression.Method.Name == "Any")
                        && methodExpression.Arguments.ElementAtOrDefault(methodExpression.Method.IsStatic ? 1 : 0) is MemberExpression { Expression: ParameterExpression })
                    {
                        object value;
                        // a static Contains (Enumerable, MemoryExtensions) takes the collection first, an instance one (List<T>) is called on it
                        var collection = methodExpression.Method.IsStatic ? methodExpression.Arguments[0] : methodExpression.Object;

                        // C# 14 hands an array to MemoryExtensions.Contains through an implicit conversion to a span
                        if (collection is MethodCallExpression { Method.Name: "op_Implicit" } conversion)
                            collection = conversion.Arguments[0];

                        // a captured local is read from its closure's field; any other collection is evaluated
                        if (collection is MemberExpression { Expression: ConstantExpression collectionExpression, Member: FieldInfo valueMemberInfo })
                        {
                            // Reading the closure field directly avoids compiling a lambda for a
                            // local list or array.
                            value = valueMemberInfo.GetValue(collectionExpression.Value);
                        }
                        else
                        {
                            var lambda = Expression.Lambda(collection);
                            // Other collections, such as a property of a captured object or a new
                            // array, are evaluated once by compiling them into a parameterless
                            // lambda.
                            value = lambda.Compile().DynamicInvoke();
                        }

                        // Example: with ids = new List<int> { 3, 7 }, ids.Contains(e.Id) gives
                        // FieldName Id, Type In, Value object[] { 3, 7 }; under a ! it gives
                        // NotIn.
                        var newOperation = new OperationInfo
                        {
                            // the look-ups take the values as object[], whatever the collection's element type
                            Value = ((IEnumerable)value).Cast<object>().ToArray(),
                            Type = negate ? OperationType.NotIn : OperationType.In,
                            FieldName = ((MemberExpression)methodExpression.Arguments[methodExpression.Method.IsStatic ? 1 : 0]).Member.Name
                        };

                        operations.Add(newOperation);
                    }
                }
            }

            #region Operations Post Processing

            // The four passes below merge a lower and an upper bound on one field into a single
            // operation whose Value is object[] { lower, upper }; this one pairs <= with >=.
            // Example: e.Age >= 18 && e.Age <= 65 compares 65 with 18, sign 1, giving
            // BetweenInclusive [18, 65]; bounds 5 and 5 give Equal 5; <= 3 with >= 5 gives
            // Contradictory. ToList copies the matches because the list changes inside the loop.
            foreach (var lessThanOperation in operations.Where(o => o.Type == OperationType.LessThanOrEqual).ToList())
            {
                // When nothing matches, FirstOrDefault returns default(OperationInfo), whose Type
                // the next test compares with Unknown. Only the first matching lower bound is
                // paired; any further ones stay in the list.
                var greaterThanOperation = operations.FirstOrDefault(o => o.Type == OperationType.GreaterThanOrEqual && o.FieldName == lessThanOperation.FieldName);

                if (greaterThanOperation.Type != OperationType.Unknown)
                {
                    // List.Remove on a struct removes the first element equal to it field by
                    // field.
                    operations.Remove(lessThanOperation);
                    operations.Remove(greaterThanOperation);

                    var operation = new OperationInfo
                    {
                        FieldName = lessThanOperation.FieldName
                    };

                    // The two bound values must be of one comparable type, because
                    // CompareTo(object) is called on the upper bound with the lower bound as
                    // argument.
                    switch(Math.Sign(((IComparable)lessThanOperation.Value).CompareTo(greaterThanOperation.Value)))
                    {
                        case -1: // lessThan < greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 0: // lessThan == greaterThan
                            operation.Type = OperationType.Equal;
                            operation.Value = lessThanOperation.Value;
                            break;
                        case 1: // lessThan > greaterThan
                            operation.Type = OperationType.BetweenInclusive;
                            operation.Value = new object[] { greaterThanOperation.Value, lessThanOperation.Value };
                            break;
                    }

                    operations.Add(operation);
                }
            }

            // Pairs < with >; equal bounds leave no value strictly between, so sign 0 is
            // Contradictory too. Example: e.Age > 18 && e.Age < 65 gives BetweenExclusive [18,
            // 65].
            foreach (var lessThanOperation in operations.Where(o => o.Type == OperationType.LessThan).ToList())
            {
                var greaterThanOperation = operations.FirstOrDefault(o => o.Type == OperationType.GreaterThan && o.FieldName == lessThanOperation.FieldName);

                if (greaterThanOperation.Type != OperationType.Unknown)
                {
                    operations.Remove(lessThanOperation);
                    operations.Remove(greaterThanOperation);

                    var operation = new OperationInfo
                    {
                        FieldName = lessThanOperation.FieldName
                    };

                    switch (Math.Sign(((IComparable)lessThanOperation.Value).CompareTo(greaterThanOperation.Value)))
                    {
                        case -1: // lessThan < greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 0: // lessThan == greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 1: // lessThan > greaterThan
                            operation.Type = OperationType.BetweenExclusive;
                            operation.Value = new object[] { greaterThanOperation.Value, lessThanOperation.Value };
                            break;
                    }

                    operations.Add(operation);
                }
            }

            
            // Pairs < with >=, after the previous pass, so only LessThan entries it left unpaired
            // are considered. Example: e.Age >= 18 && e.Age < 65 gives GreaterThanNotIncluding
            // [18, 65]; >= 5 with < 5 is Contradictory.
            foreach (var lessThanOperation in operations.Where(o => o.Type == OperationType.LessThan).ToList())
            {
                var greaterThanOperation = operations.FirstOrDefault(o => o.Type == OperationType.GreaterThanOrEqual && o.FieldName == lessThanOperation.FieldName);

                if (greaterThanOperation.Type != OperationType.Unknown)
                {
                    operations.Remove(lessThanOperation);
                    operations.Remove(greaterThanOperation);

                    var operation = new OperationInfo
                    {
                        FieldName = lessThanOperation.FieldName
                    };

                    switch (Math.Sign(((IComparable)lessThanOperation.Value).CompareTo(greaterThanOperation.Value)))
                    {
                        case -1: // lessThan < greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 0: // lessThan == greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 1: // lessThan > greaterThan
                            operation.Type = OperationType.GreaterThanNotIncluding;
                            operation.Value = new object[] { greaterThanOperation.Value, lessThanOperation.Value };
                            break;
                    }

                    operations.Add(operation);
                }
            }

            // Pairs <= with >, for LessThanOrEqual entries the first pass left unpaired. Example:
            // e.Age > 18 && e.Age <= 65 gives GreaterThanAndIncluding [18, 65].
            foreach (var lessThanOperation in operations.Where(o => o.Type == OperationType.LessThanOrEqual).ToList())
            {
                var greaterThanOperation = operations.FirstOrDefault(o => o.Type == OperationType.GreaterThan && o.FieldName == lessThanOperation.FieldName);

                if (greaterThanOperation.Type != OperationType.Unknown)
                {
                    operations.Remove(lessThanOperation);
                    operations.Remove(greaterThanOperation);

                    var operation = new OperationInfo
                    {
                        FieldName = lessThanOperation.FieldName
                    };

                    switch (Math.Sign(((IComparable)lessThanOperation.Value).CompareTo(greaterThanOperation.Value)))
                    {
                        case -1: // lessThan < greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 0: // lessThan == greaterThan
                            operation.Type = OperationType.Contradictory;
                            operation.Value = null;
                            break;
                        case 1: // lessThan > greaterThan
                            operation.Type = OperationType.GreaterThanAndIncluding;
                            operation.Value = new object[] { greaterThanOperation.Value, lessThanOperation.Value };
                            break;
                    }

                    operations.Add(operation);
                }
            }

            #endregion
        }

        /// <summary>
        /// Builds and compiles x =&gt; x.F1 == v1 &amp;&amp; x.F2 == v2 ... from the filters,
        /// testing every filter for equality whatever its Type. filters must not be empty: with
        /// none the body stays null and Expression.Lambda throws, and each FieldName must name a
        /// property of T.
        /// </summary>
        public static Func<T, bool> CreatePredicate<T>(OperationInfo[] filters) where T: class, new()
        {
            var predicate = default(BinaryExpression);

            var parameter = Expression.Parameter(typeof(T), "x");

            for (var i = 0; i < filters.Length; i++)
            {
                var property = Expression.Property(parameter, filters[i].FieldName);

                if (predicate == null)
                {
                    // Expression.Equal needs both operands of one type, so for an int? property
                    // the constant, typed by its value as int, is converted to int? first.
                    if (IsNullable(((PropertyInfo)property.Member).PropertyType))
                    {
                        predicate = Expression.Equal(property, Expression.Convert(Expression.Constant(filters[i].Value), ((PropertyInfo)property.Member).PropertyType));                        
                    }
                    else
                    {
                        // For a non-nullable property the value's runtime type must already match
                        // the property type.
                        predicate = Expression.Equal(property, Expression.Constant(filters[i].Value));
                    }
                }
                else
                {
                    if (IsNullable(((PropertyInfo)property.Member).PropertyType))
                    {
                        predicate = Expression.AndAlso(predicate, Expression.Equal(property, Expression.Convert(Expression.Constant(filters[i].Value), ((PropertyInfo)property.Member).PropertyType)));
                    }
                    else
                    {
                        predicate = Expression.AndAlso(predicate, Expression.Equal(property, Expression.Constant(filters[i].Value)));
                    }
                }
            }
            
            // Each call compiles a new delegate, which can then be run on every row.
            return Expression.Lambda<Func<T, bool>>(predicate, parameter).Compile();
        }

        /// <summary>
        /// True only for Nullable&lt;T&gt; such as int? or DateTime?; reference types such as
        /// string give false.
        /// </summary>
        private static bool IsNullable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
    }
}
