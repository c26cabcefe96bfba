using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Transactions;


namespace TypeBuilderFx.Core.Emitters
{
    /// <SUMMARY>
    /// Emits data access components that map interface methods to stored procedures
    /// </SUMMARY>
    public class SqlDacEmitter : TypeEmitterBase<SqlDacOptions>
    {
        /// <SUMMARY>
        /// The name of the _connection field
        /// </SUMMARY>
        private const string CONNECTION_FIELD = "_connection";

        /// <SUMMARY>
        /// The name of the _connectionString field
        /// </SUMMARY>
        private const string CONNECTION_STRING_FIELD = "_connectionString";

        /// <SUMMARY>
        /// Defines the simple types allowed
        /// </SUMMARY>
        static readonly IList<Type> _primitiveTypeList = new Type[]
                                                         {
                                                             typeof (string),
                                                             typeof (byte),
                                                             typeof (bool),
                                                             typeof (ushort),
                                                             typeof (short),
                                                             typeof (uint),
                                                             typeof (int),
                                                             typeof (ulong),
                                                             typeof (long),
                                                             typeof (decimal),
                                                             typeof (float),
                                                             typeof (double),
                                                             typeof (Guid),
                                                             typeof (DateTime)
                                                         };

        /// <SUMMARY>
        /// Initializes a new instance of the <see cref="SqlDacEmitter" /> class.
        /// </SUMMARY>
        /// <PARAM name="options">The options.</PARAM>
        protected SqlDacEmitter(SqlDacOptions options)
            : base(options)
        {
        }

        /// <SUMMARY>
        /// Gets the factory using connection string.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <PARAM name="connectionStringName">Name of the connection string.</PARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER> GetFactoryUsingConnectionString<INTER>(string connectionStringName)
            where INTER : class
        {
            // Using object as BASE means the generated type has no base class of its own.
            return GetFactoryUsingConnectionString<INTER, object>(connectionStringName);
        }

        /// <SUMMARY>
        /// Gets the factory using SQL connection.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER, SqlConnection> GetFactoryUsingSqlConnection<INTER>()
            where INTER : class
        {
            return GetFactoryUsingSqlConnection<INTER, object>();
        }

        /// <SUMMARY>
        /// Gets the factory using connection string.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <TYPEPARAM name="BASE">The type of the BASE.</TYPEPARAM>
        /// <PARAM name="connectionStringName">Name of the connection string.</PARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER> GetFactoryUsingConnectionString<INTER, BASE>(string connectionStringName)
            where INTER : class
            where BASE : class
        {
            SqlDacOptions options = new SqlDacOptions
                                        {
                                            ExposedInterfaceType = typeof (INTER),
                                            BaseType = typeof (BASE),
                                            ConnectionMode = ConnectionMode.ConnectionStringName,
                                            ConnectionStringName = connectionStringName
                                        };
            // GetFactory returns object; the cast confirms that the emitted factory has the shape
            // this mode expects. Connection-string mode needs no connection argument, while
            // connection mode takes a SqlConnection.
            object factory = GetFactory(options);
            IFactory<INTER> typedFactory = factory as IFactory<INTER>;
            if (typedFactory == null)
            {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }
            return typedFactory;
        }

        /// <SUMMARY>
        /// Gets the factory using SQL connection.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <TYPEPARAM name="BASE">The type of the BASE.</TYPEPARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER, SqlConnection> GetFactoryUsingSqlConnection<INTER, BASE>()
            where INTER : class
            where BASE : class
        {
            SqlDacOptions options = new SqlDacOptions
                                        {
                                            ExposedInterfaceType = typeof (INTER),
                                            BaseType = typeof (BASE),
                                            ConnectionMode = ConnectionMode.ValidConnection
                                        };
            object factory = GetFactory(options);
            IFactory<INTER, SqlConnection> typedFactory = factory as IFactory<INTER, SqlConnection>;
            if (typedFactory == null)
            {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }
            return typedFactory;
        }

        /// <SUMMARY>
        /// Gets the factory using connection string.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <TYPEPARAM name="BASE">The type of the BASE.</TYPEPARAM>
        /// <TYPEPARAM name="BASE_CTOR_PARAM">The type of the BASE_CTOR_PARAM.</TYPEPARAM>
        /// <PARAM name="connectionStringName">Name of the connection string.</PARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER, BASE_CTOR_PARAM> GetFactoryUsingConnectionString
            <INTER, BASE, BASE_CTOR_PARAM>(string connectionStringName)
            where INTER : class
            where BASE : class
        {
            SqlDacOptions options = new SqlDacOptions
                                        {
                                            ExposedInterfaceType = typeof (INTER),
                                            BaseType = typeof (BASE),
                                            BaseConstructorParameterTypeList = new Type[] {typeof(BASE_CTOR_PARAM)},
                                            ConnectionMode = ConnectionMode.ConnectionStringName,
                                            ConnectionStringName = connectionStringName
                                        };

            object factory = GetFactory(options);
            IFactory<INTER, BASE_CTOR_PARAM> typedFactory = factory as IFactory<INTER, BASE_CTOR_PARAM>;
            if (typedFactory == null)
            {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }
            return typedFactory;
        }

        /// <SUMMARY>
        /// Gets the factory using SQL connection.
        /// </SUMMARY>
        /// <TYPEPARAM name="INTER">The type of the NTER.</TYPEPARAM>
        /// <TYPEPARAM name="BASE">The type of the BASE.</TYPEPARAM>
        /// <TYPEPARAM name="BASE_CTOR_PARAM">The type of the BASE_CTOR_PARAM.</TYPEPARAM>
        /// <RETURNS></RETURNS>
        public static IFactory<INTER, SqlConnection, BASE_CTOR_PARAM> GetFactoryUsingSqlConnection<INTER, BASE, BASE_CTOR_PARAM>()
            where INTER : class
            where BASE : class
        {
            SqlDacOptions options = new SqlDacOptions
                                        {
                                            ExposedInterfaceType = typeof (INTER),
                                            BaseType = typeof (BASE),
                                            BaseConstructorParameterTypeList = new Type[] {typeof(BASE_CTOR_PARAM)},
                                            ConnectionMode = ConnectionMode.ValidConnection
                                        };
            object factory = GetFactory(options);
            IFactory<INTER, SqlConnection, BASE_CTOR_PARAM> typedFactory = factory as IFactory<INTER, SqlConnection, BASE_CTOR_PARAM>;
            if (typedFactory == null)
            {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }
            return typedFactory;
        }
        
        /// <SUMMARY>
        /// Gets the factory.
        /// </SUMMARY>
        /// <PARAM name="options">The options.</PARAM>
        /// <RETURNS></RETURNS>
        public static object GetFactory(SqlDacOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // The factory is obtained through options.Cache rather than emitted directly from this
            // emitter.
            SqlDacEmitter emitter = new SqlDacEmitter(options);
            object factory = options.Cache.GetFactory(emitter);
            return factory;
        }
        
        /// <SUMMARY>
        /// Emits the factory.
        /// </SUMMARY>
        /// <PARAM name="componentTypeName">Name of the module.</PARAM>
        /// <PARAM name="factoryTypeName"></PARAM>
        /// <PARAM name="moduleBuilder"></PARAM>
        /// <RETURNS></RETURNS>
        public override object EmitFactory(string componentTypeName, string factoryTypeName, ModuleBuilderExtender moduleBuilder)
        {
            // The generated type derives from BaseType and implements the exposed interface.
            TypeBuilderExtender typeBuilder = moduleBuilder.CreateType(componentTypeName, Options.BaseType, new Type[] { Options.ExposedInterfaceType });

            Type[] baseInterfaces = Options.IsUsingBaseClassInterfaces ? TypeHelper.GetAllInterfaces(Options.BaseType, true) : new Type[] { };
            
            // Constructors depend on the connection mode and must be defined before CreateType
            // seals the type.
            DefineCustomConstructors(typeBuilder);
            
            ImplementInterface(typeBuilder, Options.ExposedInterfaceType, null, null, null, null, EmitMethod, baseInterfaces);

            // Create the type
            Type concreteType = typeBuilder.TypeBuilder.CreateType();

            // Create an instance of the factory to be invoked in the future (returning the concrete type)
            object factory = CreateFactoryInstance(factoryTypeName, concreteType, Options.ExposedInterfaceType, moduleBuilder);

            return factory;
        }
                
        /// <SUMMARY>
        /// Determines whether [is simple type] [the specified type].
        /// </SUMMARY>
        /// <PARAM name="type">The type.</PARAM>
        /// <RETURNS>
        ///   <c>true</c> if [is simple type] [the specified type]; otherwise, <c>false</c>.
        /// </RETURNS>
        protected virtual bool IsSimpleType(Type type)
        {
            // A Nullable<T> counts as simple when T does, so int? is simple because int is.
            Type nullableUnderlyingType = TypeHelper.GetNullableUnderlyingType(type);
            if (nullableUnderlyingType != null)
            {
                return IsSimpleType(nullableUnderlyingType);
            }
            return _primitiveTypeList.Contains(type);
        }

        /// <SUMMARY>
        /// Defines the custom constructors.
        /// </SUMMARY>
        /// <PARAM name="typeBuilder">The type builder.</PARAM>
        private void DefineCustomConstructors(TypeBuilderExtender typeBuilder)
        {
            // In ConnectionStringName mode the type gets a static constructor that reads the
            // configuration, and an instance constructor with no connection; each call then opens
            // its own connection. In ValidConnection mode the instance constructor takes a
            // SqlConnection that every call reuses. Any other mode fails at emit time.
            switch (Options.ConnectionMode)
            {
                case ConnectionMode.ConnectionStringName:
                    DefineCustomStaticConstructor(typeBuilder);
                    DefineCustomInstanceConstructorTakingNoConnection(typeBuilder);
                    break;
                case ConnectionMode.ValidConnection:
                    DefineCustomInstanceConstructorTakingConnection(typeBuilder);
                    break;
                default:
                    throw new NotSupportedException(string.Format("Connection Mode not supported:  {0}", Options.ConnectionMode));
            }
        }

        /// <SUMMARY>
        /// Defines the custom static constructor.
        /// </SUMMARY>
        /// <PARAM name="typeBuilder">The type builder.</PARAM>
        private void DefineCustomStaticConstructor(TypeBuilderExtender typeBuilder)
        {
            FieldBuilder fieldBuilder = typeBuilder.DefinePrivateField(CONNECTION_STRING_FIELD, typeof(string), true, true);

            ILGeneratorExtender ilGenerator = typeBuilder.DefineStaticConstructor();

            LocalBuilder connectionStringSettingsVariable = ilGenerator.DefineVariable(typeof (ConnectionStringSettings));

            Label validEntryReadLabel = ilGenerator.DefineLabel();
            // The static constructor reads the configuration entry once per generated type, and
            // every instance shares the result. A missing entry throws ApplicationException inside
            // the type initializer, which the runtime reports as a TypeInitializationException on
            // first use of the type. The connection string name is baked into the IL and into the
            // message at emit time.
            ilGenerator
                .CallMethod(typeof(ConfigurationManager).GetMethod("get_ConnectionStrings"))
                .StackValue(Options.ConnectionStringName)
                .CallMethod(typeof(ConnectionStringSettingsCollection).GetMethod("get_Item", new Type[] { typeof(string) }))
                .StoreStackInVariable(connectionStringSettingsVariable)

                .StackVariable(connectionStringSettingsVariable)
                .IfNull(validEntryReadLabel)
                .StackValue(string.Format("Connection string '{0}' isn't defined in configuration", Options.ConnectionStringName))
                .StackNew(typeof(ApplicationException).GetConstructor(new Type[] { typeof(string) }))
                .Throw()
                .MarkLabel(validEntryReadLabel)
            
                .StackVariable(connectionStringSettingsVariable)
                .CallMethod(typeof(ConnectionStringSettings).GetMethod("get_ConnectionString"))
                .StoreStackInField(fieldBuilder)
                .ReturnStack()
                ;
        }

        /// <SUMMARY>
        /// Defines the custom instance constructor taking connection.
        /// </SUMMARY>
        /// <PARAM name="typeBuilder">The type builder.</PARAM>
        private void DefineCustomInstanceConstructorTakingConnection(TypeBuilderExtender typeBuilder)
        {
            FieldBuilder fieldBuilder = typeBuilder.DefinePrivateField(CONNECTION_FIELD, typeof(SqlConnection), true, false);
            // The constructor parameter takes the field name without its leading underscore:
            // "_connection" becomes "connection".
            string parameterName = fieldBuilder.Name.Substring(1);
            MethodParameter matchingParameter = new MethodParameter(parameterName, fieldBuilder.FieldType);

            ILGeneratorExtender ilGenerator = CreateInstanceConstructor(typeBuilder, Options.BaseType, Options.BaseConstructorParameterTypeList, new [] { matchingParameter });

            // Argument 0 is the instance under construction and is pushed as the target of the
            // field store. Argument 1 is taken as the connection and null-checked before it is
            // stored.
            ilGenerator
                .ValidateNotNullParameter(1, parameterName)
                .StackMethodParameter(0)
                .StackMethodParameter(1)
                .StoreStackInField(fieldBuilder)
                .ReturnStack()
                ;
        }
        
        /// <SUMMARY>
        /// Defines the custom instance constructor taking no connection.
        /// </SUMMARY>
        /// <PARAM name="typeBuilder">The type builder.</PARAM>
        private void DefineCustomInstanceConstructorTakingNoConnection(TypeBuilderExtender typeBuilder)
        {
            ILGeneratorExtender ilGenerator = CreateInstanceConstructor(typeBuilder, Options.BaseType, Options.BaseConstructorParameterTypeList, new MethodParameter[] { });

            ilGenerator
                .ReturnStack()
                ;
        }

        /// <SUMMARY>
        /// Emits the method.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="method">The method.</PARAM>
        private void EmitMethod(ILGeneratorExtender ilGenerator, MethodInfo method)
        {
            SprocMethodMapping methodMapping = new SprocMethodMapping(method, ilGenerator);

            // The TransactionScope is created before any connection is opened, so SqlClient can
            // enlist the connection in the ambient transaction when Open runs. Complete is emitted
            // as the last step of the scope body, so an exception anywhere inside skips it and
            // disposing the scope rolls back.
            ilGenerator
                // Create the transaction scope
                .UsingBlock(
                    () => CreateTransactionScope(ilGenerator),
                    scopeVar =>
                        {
                            EmitInnerUsingTransactionScope(ilGenerator, methodMapping);
                            ilGenerator
                                .StackVariableReference(scopeVar)
                                .CallMethod(typeof(System.Transactions.TransactionScope).GetMethod("Complete"))
                                ;
                        }
                )
                ;

            // Loads the return value, if any (i.e. returns from this method with the proper output parameter)
            methodMapping.Returns();
            if (methodMapping.ReturnParameter == null)
            {
                ilGenerator.ReturnStack();
            }
        }

        /// <SUMMARY>
        /// Emits the inner using transaction scope.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="methodMapping">The method mapping.</PARAM>
        private void EmitInnerUsingTransactionScope(ILGeneratorExtender ilGenerator, SprocMethodMapping methodMapping)
        {
            // If no connection was defined, the connection is created and opened here; otherwise the connection
            // held by the instance is opened if it is closed
            LocalBuilder connectionVar = CreateConnection(ilGenerator);

            // The connection variable is non-null only in ConnectionStringName mode.
            if (connectionVar != null)
            {
                // A connection created from the connection string belongs to this call. Open is
                // emitted inside the using body, so the connection is disposed even if Open itself
                // throws.
                ilGenerator.UsingBlock(
                    connectionVar,
                    connVar =>
                        {
                            ilGenerator
                                .StackVariableReference(connectionVar)
                                .CallMethod(typeof(System.Data.SqlClient.SqlConnection).GetMethod("Open"));
                            EmitInnerUsingConnection(ilGenerator, methodMapping, connectionVar);
                        }
                    );
            }
            else
            {
                Label connectionIsOpenLabel = ilGenerator.DefineLabel();

                // A caller-supplied connection is opened only when its State is exactly Closed; an
                // Open connection, or one in any other state, is used as is. This path never
                // disposes the connection, because the caller owns it.
                ilGenerator
                    .StackField(CONNECTION_FIELD)
                    .CallMethod(typeof(System.Data.SqlClient.SqlConnection).GetMethod("get_State"))
                    .IfNotEqual((int)ConnectionState.Closed, connectionIsOpenLabel)

                    .StackField(CONNECTION_FIELD)
                    .CallMethod(typeof(System.Data.SqlClient.SqlConnection).GetMethod("Open"));

                ilGenerator
                    .MarkLabel(connectionIsOpenLabel);
                // connectionVar is null here, so the command is built on the instance field.
                EmitInnerUsingConnection(ilGenerator, methodMapping, connectionVar);
            }
        }

        /// <SUMMARY>
        /// Emits the inner using connection.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="methodMapping">The method mapping.</PARAM>
        /// <PARAM name="connectionVar">The connection var.</PARAM>
        private void EmitInnerUsingConnection(ILGeneratorExtender ilGenerator, SprocMethodMapping methodMapping, LocalBuilder connectionVar)
        {
            // Create SqlCommand
            ilGenerator.UsingBlock(
                () => CreateCommand(ilGenerator, methodMapping, connectionVar),
                commandVar =>
                    {
                        // StoredProcedure makes SqlClient treat the command text, which is the
                        // method mapping name, as a procedure name.
                        ilGenerator
                            .StackVariableReference(commandVar)
                            .StackValue((int)CommandType.StoredProcedure)
                            .CallMethod(typeof(System.Data.SqlClient.SqlCommand).GetMethod("set_CommandType"));
                        SetupSprocParameters(ilGenerator, methodMapping, commandVar);
                        // With any output parameter the procedure is run through ExecuteReader;
                        // otherwise ExecuteNonQuery is used and its affected-row count is
                        // discarded.
                        if (methodMapping.OutputParameters.Length > 0) EmitUsingExecuteReader(ilGenerator, methodMapping, commandVar); else EmitExecuteNonReader(ilGenerator, commandVar);
                    }
                )
                ;
        }

        /// <SUMMARY>
        /// Emits the execute non reader.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="commandVar">The command var.</PARAM>
        private void EmitExecuteNonReader(ILGeneratorExtender ilGenerator, LocalBuilder commandVar)
        {
            // ExecuteNonQuery returns the affected-row count, which nothing uses, so it is popped
            // to keep the stack balanced.
            ilGenerator
                .StackVariable(commandVar)
                .CallMethod(typeof(System.Data.SqlClient.SqlCommand).GetMethod("ExecuteNonQuery"))
                .Pop()
                ;
        }

        /// <SUMMARY>
        /// Emits the execute reader.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="methodMapping">The method mapping.</PARAM>
        /// <PARAM name="commandVar">The command var.</PARAM>
        private void EmitUsingExecuteReader(ILGeneratorExtender ilGenerator, SprocMethodMapping methodMapping, LocalBuilder commandVar)
        {
           // The reader is nested inside the command, which is nested inside the connection and
           // the scope. Disposal therefore runs reader, then command, then connection, before
           // Complete is reached.
           ilGenerator.UsingBlock(
                () =>
                    {
                        LocalBuilder readerVar = ilGenerator.DefineVariable(typeof(IDataReader));
                        ilGenerator
                            .StackVariable(commandVar)
                            .CallMethod(typeof(System.Data.SqlClient.SqlCommand).GetMethod("ExecuteReader", Type.EmptyTypes))
                            .StoreStackInVariable(readerVar)
                            ;
                        return readerVar;
                    },
                readerVar =>
                    {
                        // This is checked at emit time, so an interface method with several
                        // outputs makes factory emission fail rather than the call.
                        if (methodMapping.OutputParameters.Length != 1)
                        {
                            throw new NotSupportedException("Only one output parameter / return value is supported at the moment");
                        }
                        // Any output type implementing IList<T>, arrays included, is filled with
                        // one item per row. Any other output type is filled from the first row
                        // only.
                        Type listItemType = GetListItemType(methodMapping.OutputParameters[0].Type);
                        if (listItemType != null)
                        {
                            LoadList(ilGenerator, readerVar, methodMapping.OutputParameters[0], listItemType);
                        }
                        else
                        {
                            // gets the first result, is any
                            Label notReadLabel = ilGenerator.DefineLabel();
                            // Only the first row is read. If the reader has no rows, the output
                            // variable is never written.
                            ilGenerator
                                .StackVariable(readerVar)
                                .CallMethod(readerVar.LocalType.GetMethod("Read"))
                                .IfFalse(notReadLabel);
                            
                            LoadSingleInstance(ilGenerator, readerVar, methodMapping.OutputParameters[0]);
                            
                            ilGenerator.MarkLabel(notReadLabel);
                        }
                    }
                );
        }

        /// <SUMMARY>
        /// Loads the single instance.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="readerVar">The reader var.</PARAM>
        /// <PARAM name="instanceVariable">The instance variable.</PARAM>
        private void LoadSingleInstance(ILGeneratorExtender ilGenerator, LocalBuilder readerVar, IVariable instanceVariable)
        {
            // A simple output is read from the first column of the row. A complex output is built
            // from columns matched by property name.
            if (IsSimpleType(instanceVariable.Type))
            {
                LoadSimpleType(ilGenerator, readerVar, null, instanceVariable.Type, null);
                instanceVariable.StoreIn();
            }
            else
            {
                LoadComplexType(ilGenerator, readerVar, instanceVariable);
            }
        }

        /// <SUMMARY>
        /// Loads the simple type.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="readerVar">The reader var.</PARAM>
        /// <PARAM name="columnName">Name of the column.</PARAM>
        /// <PARAM name="simpleType">Type of the simple.</PARAM>
        /// <PARAM name="rawVar">The raw var.</PARAM>
        private void LoadSimpleType(ILGeneratorExtender ilGenerator, LocalBuilder readerVar, string columnName, Type simpleType, LocalBuilder rawVar)
        {
            // With no column name, the value is read by ordinal 0, the first column. With a name,
            // it is read through the string indexer.
            MethodInfo getItemMethod = columnName == null
                                           ? typeof(IDataRecord).GetMethod("get_Item", new Type[] { typeof(int) })
                                           : typeof(IDataRecord).GetMethod("get_Item", new Type[] { typeof(string) });
            Type nullableUnderlyingType = TypeHelper.GetNullableUnderlyingType(simpleType);
            ilGenerator.StackVariableReference(readerVar);
            if (columnName == null)
            {
                ilGenerator.StackValue(0);
            }
            else
            {
                ilGenerator.StackValue(columnName);
            }
            ilGenerator.CallMethod(getItemMethod);
            // Only Nullable<T> targets get DBNull mapped to null before the cast.
            if (nullableUnderlyingType != null)
            {
                EmitTransformDbNullToNullable(ilGenerator, readerVar, rawVar);
            }
            ilGenerator.Cast(simpleType);
        }

        /// <SUMMARY>
        /// Emits the transform db null to nullable.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="readerVar">The reader var.</PARAM>
        /// <PARAM name="rawVar">The raw var.</PARAM>
        private void EmitTransformDbNullToNullable(ILGeneratorExtender ilGenerator, LocalBuilder readerVar, LocalBuilder rawVar)
        {
            Label notDbNullLabel = ilGenerator.DefineLabel();
            Label continueLabel = ilGenerator.DefineLabel();
            // LoadComplexType passes one shared object local for all properties. The single-value
            // path gets a fresh local here.
            if (rawVar == null)
            {
                rawVar = ilGenerator.DefineVariable(typeof(object));
            }
            // Both branches leave exactly one object on the stack, either null or the raw value,
            // so the stack depth agrees at continueLabel and the following Cast sees the same
            // shape either way.
            ilGenerator
                .StoreStackInVariable(rawVar)
                .StackVariable(rawVar)
                .StackIsInstanceOf(typeof(DBNull))
                .IfFalse(notDbNullLabel)

                .StackNull()
                .Goto(continueLabel)

                .MarkLabel(notDbNullLabel)
                .StackVariable(rawVar)

                .MarkLabel(continueLabel)
                ;
        }

        /// <SUMMARY>
        /// Loads the complex type.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="readerVar">The reader var.</PARAM>
        /// <PARAM name="instanceVariable">The embedding type.</PARAM>
        private void LoadComplexType(ILGeneratorExtender ilGenerator, LocalBuilder readerVar, IVariable instanceVariable)
        {
            // The parameterless constructor is looked up and checked at emit time, so a type
            // without one fails during factory emission.
            ConstructorInfo defaultConstructor = instanceVariable.Type.GetConstructor(Type.EmptyTypes);
            MethodInfo getItemMethod = typeof(IDataRecord).GetMethod("get_Item", new Type[] { typeof(string) });
            LocalBuilder rawVar = ilGenerator.DefineVariable(typeof(object));
            
            if (defaultConstructor == null)
            {
                throw new ApplicationException(string.Format("Type '{0}' doesn't have a default constructor", instanceVariable.Type.Name));
            }
            ilGenerator.StackNew(defaultConstructor);
            instanceVariable.StoreIn();

            PropertyInfo[] properties = instanceVariable.Type.GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // Only readable and writable properties of a simple type are mapped. Each such
                // property needs a column of the same name in the result set, or the string
                // indexer throws at run time.
                if (property.CanRead && property.CanWrite && IsSimpleType(property.PropertyType))
                {
                    // Pushes the instance as the target of the property setter that follows.
                    instanceVariable.StackOut();
                    LoadSimpleType(ilGenerator, readerVar, property.Name, property.PropertyType, rawVar);
                    ilGenerator.CallMethod(property.GetSetMethod());
                }
            }
        }

        /// <SUMMARY>
        /// Loads the list.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="readerVar">The reader var.</PARAM>
        /// <PARAM name="listVar">The list attribute.</PARAM>
        /// <PARAM name="itemType">Type of the item.</PARAM>
        private void LoadList(ILGeneratorExtender ilGenerator, LocalBuilder readerVar, IVariable listVar, Type itemType)
        {
            Type tempListType = typeof(List<>).MakeGenericType(new [] { itemType });
            LocalBuilder tempListVar = ilGenerator.DefineVariable(tempListType);
            
            // Rows are collected into a temporary List<T> first. When the target is an array,
            // ToArray converts the list; otherwise the List<T> itself is stored into the target.
            ilGenerator
                .StackNew(tempListType.GetConstructor(Type.EmptyTypes))
                .StoreStackInVariable(tempListVar)

                .While(
                    () => ilGenerator
                              .StackVariable(readerVar)
                              .CallMethod(readerVar.LocalType.GetMethod("Read")),
                    () =>
                        {
                            // Add an item
                            IVariable tempVar = new LocalVariable(ilGenerator, ilGenerator.DefineVariable(itemType));
                            LoadSingleInstance(ilGenerator, readerVar, tempVar);

                            ilGenerator
                                .StackVariable(tempListVar);
                            tempVar.StackOut();
                            ilGenerator
                                .CallMethod(tempListType.GetMethod("Add"));
                        }
                )

                .StackVariable(tempListVar)
                ;
            // Copy it into the array, in a specific case

            if (listVar.Type.IsArray)
            {
                ilGenerator.CallMethod(tempListType.GetMethod("ToArray"));
            }
            listVar.StoreIn();
        }

        /// <SUMMARY>
        /// Gets the type of the list item.
        /// </SUMMARY>
        /// <PARAM name="listType">Type of the list.</PARAM>
        /// <RETURNS></RETURNS>
        /// <REMARKS>
        /// Note that GetInterfaces() returns only directly-bound generic types, otherwise, GenericTypeDefinition is always
        /// null.  Also note that we don't handle memberwise assignment with arrays, nor with other types than IList<> and its 
        /// derived types.  By doing this, we limit the scope of which arrays we can return, but in return, this provides more
        /// predictable behavior.
        /// </REMARKS>
        private Type GetListItemType(Type listType)
        {
            Type[] listTypeInterfaces = TypeHelper.GetAllInterfaces(listType, true);
            foreach (Type iface in listTypeInterfaces)
            {
                // The first IList<> interface found wins. For an array of int, IList<int> yields
                // int.
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IList<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            return null;
        }

        /// <SUMMARY>
        /// Sets up the sproc parameters.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="methodMapping">The method mapping.</PARAM>
        /// <PARAM name="commandVar">The command var.</PARAM>
        private void SetupSprocParameters(ILGeneratorExtender ilGenerator, SprocMethodMapping methodMapping, LocalBuilder commandVar)
        {
            if (methodMapping.InputParameters.Length > 0)
            {
                LocalBuilder parametersVar = ilGenerator.DefineVariable(typeof(SqlParameterCollection));
                ilGenerator
                    .StackVariableReference(commandVar)
                    .CallMethod(typeof(System.Data.SqlClient.SqlCommand).GetMethod("get_Parameters"))
                    .StoreStackInVariable(parametersVar)
                    ;

                for (int i = 0; i != methodMapping.InputParameters.Length; i++)
                {
                    SprocMethodMapping.SprocParameterMapping parameter = methodMapping.InputParameters[i];
                    LocalBuilder parameterVar = ilGenerator.DefineVariable(typeof(SqlParameter));
                    // Parameters are bound by name with an "@" prefix; an interface parameter
                    // named id becomes "@id".
                    string variableName = "@" + parameter.Name;
                    ilGenerator
                        .StackValue(variableName);
                    parameter.StackOut();
                    // The SqlParameter(string, object) constructor needs an object, so value-type
                    // arguments are boxed first. Add returns the parameter, and that result is
                    // popped to keep the stack balanced.
                    ilGenerator
                        .BoxIfValueType(parameter.Type)
                        .StackNew(typeof(SqlParameter).GetConstructor(new Type[] { typeof(string), typeof(object) }))
                        .StoreStackInVariable(parameterVar)

                        .StackVariable(parameterVar)
                        .StackValue((int)GetDirection(parameter))
                        .CallMethod(typeof(System.Data.SqlClient.SqlParameter).GetMethod("set_Direction"))

                        .StackVariableReference(parametersVar)
                        .StackVariableReference(parameterVar)
                        .CallMethod(typeof(System.Data.SqlClient.SqlParameterCollection).GetMethod("Add", new Type[] { typeof(SqlParameter) }))
                        .Pop()
                        ;
                }
            }
        }

        /// <SUMMARY>
        /// Gets the parameter direction.
        /// </SUMMARY>
        /// <PARAM name="parameter">The parameter.</PARAM>
        /// <RETURNS></RETURNS>
        private static ParameterDirection GetDirection(SprocMethodMapping.SprocParameterMapping parameter)
        {
            // Out-only maps to Output and in-and-out maps to InputOutput. Everything else,
            // including a parameter marked as neither, maps to Input.
            if (parameter.IsOut && !parameter.IsIn)
            {
                return ParameterDirection.Output;
            }
            if (!parameter.IsOut && parameter.IsIn)
            {
                return ParameterDirection.Input;
            }
            if (parameter.IsOut && parameter.IsIn)
            {
                return ParameterDirection.InputOutput;
            }
            return ParameterDirection.Input;
        }

        /// <SUMMARY>
        /// Creates the command.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="methodMapping">The method mapping.</PARAM>
        /// <PARAM name="connectionVar">The connection var.</PARAM>
        /// <RETURNS></RETURNS>
        private LocalBuilder CreateCommand(ILGeneratorExtender ilGenerator, SprocMethodMapping methodMapping, LocalBuilder connectionVar)
        {
            LocalBuilder commandVar = ilGenerator.DefineVariable(typeof(SqlCommand));
            // The command text is the method mapping name; its command type is set to
            // StoredProcedure after construction.
            ilGenerator.StackValue(methodMapping.Name);
            if (connectionVar != null)
            {
                ilGenerator.StackVariableReference(connectionVar);
            } else {
                ilGenerator.StackField(CONNECTION_FIELD);
            }
            ilGenerator
                .StackNew(typeof(SqlCommand).GetConstructor(new Type[] { typeof(string), typeof(SqlConnection) }))
                .StoreStackInVariable(commandVar)
                ;
            return commandVar;
        }

        /// <SUMMARY>
        /// Creates the connection.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <RETURNS></RETURNS>
        private LocalBuilder CreateConnection(ILGeneratorExtender ilGenerator)
        {
            LocalBuilder connectionVar = null;
            // Only ConnectionStringName mode creates a connection per call. A null result tells
            // the callers to use the connection held in the instance field.
            if (Options.ConnectionMode == ConnectionMode.ConnectionStringName)
            {
                connectionVar = ilGenerator.DefineVariable(typeof(SqlConnection));
                ilGenerator
                    .StackField(CONNECTION_STRING_FIELD)
                    .StackNew(typeof(SqlConnection).GetConstructor(new Type[] { typeof(string) }))
                    .StoreStackInVariable(connectionVar)
                    ;
            }
            return connectionVar;
        }

        /// <SUMMARY>
        /// Creates the transaction scope.
        /// </SUMMARY>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <RETURNS></RETURNS>
        private LocalBuilder CreateTransactionScope(ILGeneratorExtender ilGenerator)
        {
            LocalBuilder transactionScopeVar = ilGenerator.DefineVariable(typeof(TransactionScope));
            LocalBuilder transactionOptionsVar = ilGenerator.DefineVariable(typeof(TransactionOptions));
            
            ConstructorInfo matchingConstructor = typeof(TransactionScope).GetConstructor(new Type[] { typeof(TransactionScopeOption), typeof(TransactionOptions) });
            
            // Load the transaction options structure var
            ilGenerator
                .StackVariableReference(transactionOptionsVar)
                .InitValueType(typeof(TransactionOptions))
                ;
            // Sets the isolation level
            ilGenerator
                .StackVariableReference(transactionOptionsVar)
                .StackValue((int)Options.IsolationLevel)
                .CallMethod(typeof(TransactionOptions).GetMethod("set_IsolationLevel"))
                ;
            // Sets the timeout
            ilGenerator
                .StackVariableReference(transactionOptionsVar)
                .StackValue(Options.TransactionTimeout.TotalMilliseconds)
                .CallMethod(typeof(TimeSpan).GetMethod("FromMilliseconds", new Type[] { typeof(double) }))
                .CallMethod(typeof(TransactionOptions).GetMethod("set_Timeout"))
                ;
            // Calls the constructor of the transaction
            ilGenerator
                .StackValue((int)Options.TransactionScopeOption)
                .StackVariableValue(transactionOptionsVar)
                .StackNew(matchingConstructor)
                .StoreStackInVariable(transactionScopeVar)
                ;
            
            return transactionScopeVar;
        }
    }
}
