/*
 * Walks a Mono.Cecil assembly's main module to find the types it references and the methods that
 * build objects through reflection, and turns those references into links between nodes of a
 * shared DependencyAnalysisContext. AnalyzeDependencies first creates a node for each top-level
 * type that has a namespace. It then gathers every reference reachable from that type's events,
 * fields, properties, methods, attributes, interfaces, base type and nested types, and links the
 * type's node to each one and to its generic arguments. During that walk, methods that call
 * Type.InvokeMember, Assembly.CreateInstance, ConstructorInfo.Invoke or Activator.CreateInstance
 * are added to the context's reflection sources. Each phase reports progress through a child
 * ProgressHelper whose percentages are forwarded to the analyzer's own helper, some with an
 * offset.
 */
namespace C1.Silverlight.XapOptimizer.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Mono.Cecil;
    using Mono.Cecil.Cil;

    /// <summary>
    /// Provides the functionality to analyze the specified <see cref="AssemblyDefinition"/> object.
    /// </summary>
    public class TypesAnalyzer
    {
        /// <summary>
        /// Gets the <see cref="AssemblyDefinition"/> object associated with this <see cref="TypesAnalyzer"/> instance.
        /// </summary>
        public AssemblyDefinition Assembly
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypesAnalyzer"/> class.
        /// </summary>
        /// <param name="assembly">The assembly to analyze.</param>
        public TypesAnalyzer(AssemblyDefinition assembly)
            : this(assembly, new ProgressHelper())
        {
        }

        /// <summary>
        /// Shared by both public operations for progress reporting; the single-argument constructor
        /// supplies a fresh ProgressHelper here.
        /// </summary>
        private ProgressHelper progress;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypesAnalyzer"/> class.
        /// </summary>
        /// <param name="assembly">The assembly to analyze.</param>
        /// <param name="progress">The progress.</param>
        public TypesAnalyzer(AssemblyDefinition assembly, ProgressHelper progress)
        {
            this.Assembly = assembly;
            this.progress = progress;
        }

        /// <summary>
        /// Returns a sequence of all type references of the assembly and collects the methods that create types via reflection.
        /// </summary>
        /// <param name="reflectionSources">
        /// Collection that receives all methods that create types via reflection.
        /// </param>
        /// <remarks>
        /// <para>This method will never return <c>null</c>.</para>
        /// <para>It is not guaranteed that the collection will contain no dupplicates.</para>
        /// </remarks>
        public IEnumerable<TypeReference> GetReferencedTypes(ICollection<MethodDefinition> reflectionSources)
        {
            // Because this method is an iterator, nothing here runs until the caller starts
            // enumerating, and reflectionSources is only filled after the caller has enumerated
            // past the last type reference.
            progress.ReportProgress(0);
            // This phase's percentages are forwarded unchanged, while the reflection phase below
            // adds 50 to its own.
            var referencesProgress = new ProgressHelper(50);
            referencesProgress.ProgressChanged += (sender, args) =>
            {
                progress.ReportProgress(args.ProgressPercentage);
            };

            // Cecil's GetTypeReferences yields the module's imported type references, so types
            // defined in the module itself are not part of this sequence.
            var refTypes = Assembly.MainModule.GetTypeReferences();
            // Count() walks the sequence once before the loop. If it is zero the loop body never
            // runs, so the division below never sees a zero divisor.
            var count = refTypes.Count();
            var yielded = 0;
            foreach (var refType in refTypes)
            {
                yield return refType;
                // Runs only when the caller asks for the next item. Example: with 4 references the
                // reports are 25, 50, 75 and 100 as ++yielded goes 1 to 4.
                referencesProgress.ReportProgress(100 * ++yielded / count);
            }

            var reflectionProgress = new ProgressHelper(50);
            reflectionProgress.ProgressChanged += (sender, args) =>
            {
                progress.ReportProgress(50 + args.ProgressPercentage);
            };

            // Progress uses i + 1 over all module types, including the skipped ones, so skipped
            // types leave gaps. Example: with 10 types, a qualifying type at index 4 reports 50.
            for (int i = 0; i < Assembly.MainModule.Types.Count; i++)
            {
                var type = Assembly.MainModule.Types[i];
                // The same filter AnalyzeDependencies uses: top-level types that belong to an
                // assembly and have a non-empty namespace.
                if (!IsNestedType(type) && type.Module.Assembly != null
                    && !string.IsNullOrEmpty(type.Namespace))
                {
                    // Only the methods declared directly on the type are scanned here, because the
                    // type-level overload does not descend into nested types.
                    GetReflectionSources(type, reflectionSources);
                    reflectionProgress.ReportProgress(100 * (i + 1) / Assembly.MainModule.Types.Count);
                }
            }
            // Reached only when the caller enumerates the whole sequence.
            progress.ReportProgress(100);
        }

        /// <summary>
        /// Gets a value indicating whether the specifed type is nested.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>
        /// Returns <c>true</c> when the specified type os nested; otherwise <c>false</c>.
        /// </returns>
        public static bool IsNestedType(TypeDefinition type)
        {
            // Only the six nested-visibility flags are tested, so any top-level type, public or
            // not, yields false.
            return type.IsNestedAssembly || type.IsNestedFamily
                || type.IsNestedFamilyAndAssembly || type.IsNestedFamilyOrAssembly
                || type.IsNestedPrivate || type.IsNestedPublic;
        }

        /// <summary>
        /// Analyzes the dependency graph for a set of specified types.
        /// </summary>
        /// <param name="context">
        /// The dependency analysis context that keeps track of the specified set of 
        /// types and their dependencies across all analyzers.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="context"/> parameter is <c>null</c>.
        /// </exception>
        public void AnalyzeDependencies(DependencyAnalysisContext context)
        {
            // Not an iterator, so the null check fires as soon as the method is called.
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            this.progress.ReportProgress(0);

            // Materialized once so both loops see the same list and its Count can serve as the
            // progress divisor.
            var topLevelTypes = (from t in Assembly.MainModule.Types
                                 where !IsNestedType(t)
                                 && t.Module.Assembly != null
                                 && !string.IsNullOrEmpty(t.Namespace)
                                 select t).ToList();
            var createProgress = new ProgressHelper(25);
            createProgress.ProgressChanged += (sender, args) =>
            {
                this.progress.ReportProgress(args.ProgressPercentage);
            };
            // Starts at 1 and is post-incremented, so the first item already reports 100 / n.
            // Example: 4 types report 25, 50, 75 and 100; an empty list never divides.
            var created = 1;
            foreach (var item in topLevelTypes)
            {
                // Every top-level node is created before any linking starts, so the second loop
                // can fetch each type's own node through Get.
                context.Create(item);
                createProgress.ReportProgress(100 * created++ / topLevelTypes.Count);
            }
            // The link phase's percentages are reported offset by 25, after the creation phase.
            var linkProgress = new ProgressHelper(75);
            linkProgress.ProgressChanged += (sender, args) =>
            {
                this.progress.ReportProgress(25 + args.ProgressPercentage);
            };
            var linked = 1;
            foreach (var item in topLevelTypes)
            {
                var typeNode = context.Get(item);
                var refTypes = new List<TypeReference>();
                // The list may hold duplicates and includes the type itself and its nested types.
                // As a side effect, this call also adds the type's reflection sources to
                // context.ReflectionSources.
                GetReferencedTypes(item, refTypes, context);
                
                foreach (var refType in refTypes)
                {
                    LinkTypeWithGenericArguments(context, typeNode, refType);
                }
                linkProgress.ReportProgress(100 * linked++ / topLevelTypes.Count);
            }
            this.progress.ReportProgress(100);
        }

        /// <summary>
        /// Links the node to the node for the whole reference, then recurses into the arguments of
        /// a generic instance. Example: for List&lt;Dictionary&lt;int, Foo&gt;&gt; the links go to
        /// the List reference, the Dictionary reference, int and Foo. Other composite references
        /// such as arrays are passed to Get as they are.
        /// </summary>
        private static void LinkTypeWithGenericArguments(DependencyAnalysisContext context, TypeDependencyNode dependencyNode, TypeReference refType)
        {
            DependencyNode.Link(dependencyNode, context.Get(refType));
            var genericInstance = refType as GenericInstanceType;
            if (genericInstance != null)
            {
                for (int i = 0; i < genericInstance.GenericArguments.Count; i++)
                {
                    TypeReference genericArgument = genericInstance.GenericArguments[i];
                    LinkTypeWithGenericArguments(context, dependencyNode, genericArgument);
                }
            }
        }

        /// <summary>
        /// Collects the type references for a specified type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <param name="refTypes">A result list that recursivly gets filled up with references.</param>
        private static void GetReferencedTypes(TypeDefinition type, ICollection<TypeReference> refTypes, DependencyAnalysisContext context)
        {
            // The type adds itself first, so a top-level node is linked to its own node as well.
            refTypes.Add(type);

            //events
            for (int i = 0; i < type.Events.Count; i++)
            {
                var eventType = type.Events[i].EventType;
                refTypes.Add(eventType);
                TypeDefinition eventTypeDefinition;
                // Resolve can throw when the event type's assembly cannot be loaded. Any exception
                // is treated as unresolvable, and the attribute scan is skipped.
                try
                {
                    eventTypeDefinition = eventType.Resolve();
                }
                catch
                {
                    eventTypeDefinition = null; // eventType in references
                }

                if (eventTypeDefinition != null)
                {
                    // The attributes scanned are those declared on the event type's definition.
                    for (int j = 0; j < eventTypeDefinition.CustomAttributes.Count; j++)
                    {
                        var ca = eventTypeDefinition.CustomAttributes[j];
                        refTypes.Add(ca.Constructor.DeclaringType);
                    }
                }
            }
            //fields
            for (int i = 0; i < type.Fields.Count; i++)
            {
                var field = type.Fields[i];
                refTypes.Add(field.FieldType);
                for (int j = 0; j < field.CustomAttributes.Count; j++)
                {
                    var ca = field.CustomAttributes[j];
                    refTypes.Add(ca.Constructor.DeclaringType);
                }
            }
            //properties
            for (int i = 0; i < type.Properties.Count; i++)
            {
                var property = type.Properties[i];
                refTypes.Add(property.PropertyType);
                for (int j = 0; j < property.CustomAttributes.Count; j++)
                {
                    var ca = property.CustomAttributes[j];
                    refTypes.Add(ca.Constructor.DeclaringType);
                }

                // Adds the converter named by a TypeConverterAttribute on the property type, which
                // the property's value may need at runtime.
                var converterType = GetTypeConverterType(property.PropertyType, context);
                if (converterType != null)
                {
                    refTypes.Add(converterType);
                }
            }
            //methods
            for (int i = 0; i < type.Methods.Count; i++)
            {
                var mth = type.Methods[i];
                // Parameters, attributes and IL operands of each method are folded into the same
                // list.
                GetReferencedTypes(mth, refTypes);
            }
            //custom attributes
            for (int i = 0; i < type.CustomAttributes.Count; i++)
            {
                var ca = type.CustomAttributes[i];
                refTypes.Add(ca.Constructor.DeclaringType);
            }
            //interfaces
            for (int i = 0; i < type.Interfaces.Count; i++)
            {
                var interfaceType = type.Interfaces[i];
                refTypes.Add(interfaceType);
            }
            // BaseType is null for System.Object and for interfaces.
            if (type.BaseType != null)
            {
                refTypes.Add(type.BaseType);
            }
            // Runs for nested types too through the recursion below, so their reflection sources
            // also reach the context.
            GetReflectionSources(type, context.ReflectionSources);
            for(int i = 0; i < type.NestedTypes.Count; i++)
            {
                var nestedType = type.NestedTypes[i];
                // Nested types share the same list, so their references are attributed to the
                // enclosing top-level type's node.
                GetReferencedTypes(nestedType, refTypes, context);
            }
        }

        /// <summary>
        /// Collects the type references for all parameters and local variables of a specified method.
        /// </summary>
        /// <param name="mth">The method to check.</param>
        /// <param name="refTypes">A result list that gets filled up with references.</param>
        private static void GetReferencedTypes(MethodDefinition mth, ICollection<TypeReference> refTypes)
        {
            // For void methods this adds the System.Void reference.
            refTypes.Add(mth.ReturnType);
            for (int i = 0; i < mth.Parameters.Count; i++)
            {
                var param = mth.Parameters[i];
                refTypes.Add(param.ParameterType);
                for (int j = 0; j < param.CustomAttributes.Count; j++)
                {
                    var ca = param.CustomAttributes[j];
                    refTypes.Add(ca.Constructor.DeclaringType);
                }
            }
            for (int i = 0; i < mth.CustomAttributes.Count; i++)
            {
                var ca = mth.CustomAttributes[i];
                refTypes.Add(ca.Constructor.DeclaringType);
            }
            if (mth.HasBody)
            {
                for (int i = 0; i < mth.Body.Instructions.Count; i++)
                {
                    var instruction = mth.Body.Instructions[i];

                    // In Cecil, TypeReference also derives from MemberReference, so a type operand
                    // enters this branch as well; its DeclaringType is non-null only for nested
                    // types. It is then added again by the check below.
                    if (instruction.Operand is MemberReference)
                    {
                        var memberReference = (MemberReference)instruction.Operand;
                        
                        // Compared by object identity, so members of the method's own type are not
                        // re-added.
                        if (memberReference.DeclaringType != null && mth.DeclaringType != memberReference.DeclaringType)
                        {
                            refTypes.Add(memberReference.DeclaringType);
                        }

                        // Type arguments of a generic method call, such as the T in a Foo<T>()
                        // call, are recorded separately from the method's declaring type.
                        var genericMethod = memberReference as GenericInstanceMethod;
                        if (genericMethod != null)
                        {
                            foreach (var genericArgument in genericMethod.GenericArguments)
                            {
                                refTypes.Add(genericArgument);
                            }
                        }
                    }
                    // Covers type operands of instructions such as newarr, castclass, box and
                    // ldtoken.
                    if (instruction.Operand is TypeReference)
                    {
                        refTypes.Add(instruction.Operand as TypeReference);
                    }
                }

                for (int i = 0; i < mth.Body.ExceptionHandlers.Count; i++)
                {
                    var handler = mth.Body.ExceptionHandlers[i];
                    // CatchType is null for finally and fault handlers. A catch of the method's
                    // own type is skipped.
                    if (handler.CatchType != null && handler.CatchType != mth.DeclaringType)
                    {
                        refTypes.Add(handler.CatchType);
                    }
                }
                for (int i = 0; i < mth.Body.Variables.Count; i++)
                {
                    var variable = mth.Body.Variables[i];
                    refTypes.Add(variable.VariableType);
                }
            }
        }

        /// <summary>
        /// Collects all methods within a specified type that create types via reflection.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <param name="reflectionSources">A collection of methods that create types dynamically at runtime.</param>
        private static void GetReflectionSources(TypeDefinition type, ICollection<MethodDefinition> reflectionSources)
        {
            for (int i = 0; i < type.Methods.Count; i++)
            {
                var mth = type.Methods[i];
                GetReflectionSources(mth, reflectionSources);
            }
        }

        /// <summary>
        /// Adds the specified method when it creates types via reflection.
        /// </summary>
        /// <param name="mth">The method to check.</param>
        /// <param name="reflectionSources">A collection of methods that create types dynamically at runtime.</param>
        private static void GetReflectionSources(MethodDefinition mth, ICollection<MethodDefinition> reflectionSources)
        {
            // Abstract and extern methods have no IL to inspect.
            if (!mth.HasBody)
            {
                return;
            }
            for (int i = 0; i < mth.Body.Instructions.Count; i++)
            {
                var instruction = mth.Body.Instructions[i];
                // Matches any overload by declaring type full name and method name only. A method
                // is added once per matching instruction, so two such calls add it twice.
                var methodReference = instruction.Operand as MethodReference;
                if (methodReference != null && methodReference.DeclaringType != null)
                {
                    if ((methodReference.DeclaringType.FullName == "System.Type" && methodReference.Name == "InvokeMember")
                        || (methodReference.DeclaringType.FullName == "System.Reflection.Assembly" && methodReference.Name == "CreateInstance")
                        || (methodReference.DeclaringType.FullName == "System.Reflection.ConstructorInfo" && methodReference.Name == "Invoke")
                        || (methodReference.DeclaringType.FullName == "System.Activator" && methodReference.Name == "CreateInstance"))
                    {
                        reflectionSources.Add(mth);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the converter type named by a TypeConverterAttribute on the property type's
        /// definition. A Type argument is returned directly. A string is tried as a full name in
        /// the property type's module, then prefixed with that type's namespace, then both forms in
        /// the other modules of the context's optimizable assemblies. Example: type Shapes.Color
        /// with "ColorConverter" tries "ColorConverter", then "Shapes.ColorConverter".
        /// </summary>
        private static TypeReference GetTypeConverterType(TypeReference propertyType, DependencyAnalysisContext context)
        {
            TypeDefinition propertyTypeDefinition;
            try
            {
                // Resolve can throw for types whose assembly cannot be loaded; such properties
                // contribute no converter.
                propertyTypeDefinition = propertyType.Resolve();
            }
            catch
            {
                return null;
            }
            if (propertyTypeDefinition == null)
            {
                return null;
            }
            // Only the first matching attribute on the type is considered.
            var typeConverterAttribute = propertyTypeDefinition.CustomAttributes.FirstOrDefault(at => at.Constructor.DeclaringType.FullName == "System.ComponentModel.TypeConverterAttribute");
            if (typeConverterAttribute != null)
            {
                var argument = typeConverterAttribute.ConstructorArguments[0].Value;
                if (argument is TypeReference)
                {
                    return (TypeReference)argument;
                }
                else if (argument is string)
                {
                    string converterTypeName = (string)argument;
                    // ModuleDefinition.GetType looks up by full name and gives null when there is
                    // no match.
                    var converterType = propertyTypeDefinition.Module.GetType(converterTypeName);
                    if (converterType != null)
                    {
                        return converterType;
                    }
                    string qualifiedConverterTypeName = propertyTypeDefinition.Namespace + "." + converterTypeName;
                    converterType = propertyTypeDefinition.Module.GetType(qualifiedConverterTypeName);
                    if (converterType != null)
                    {
                        return converterType;
                    }
                    // A lazy query that excludes the module already searched; it is enumerated
                    // again by each FirstOrDefault below.
                    var allModules = context.OptimizableAssemblies
                        .SelectMany(asm => asm.Modules
                        .Where(m => m != propertyTypeDefinition.Module));
                    // FirstOrDefault is used for its side effect. The lambda assigns converterType
                    // and stops at the first module with a match, and the returned module is
                    // discarded. If no module matches, converterType ends up null.
                    allModules.FirstOrDefault(m => (converterType = m.GetType(converterTypeName)) != null);
                    if (converterType != null)
                    {
                        return converterType;
                    }
                    allModules.FirstOrDefault(m => (converterType = m.GetType(qualifiedConverterTypeName)) != null);
                    if (converterType != null)
                    {
                        return converterType;
                    }
                } 
            }
            // Also reached when the attribute argument is neither a TypeReference nor a string.
            return null;
        }
    }
}
