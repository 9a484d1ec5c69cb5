/*
 * Defines a WCF service contract of test operations in combinations of no result or a string
 * result, with or without a token, with or without an out or ref int, plus Task-based async forms.
 * OutputWrapper pairs an output value with error information as data members.
 */
using CmnGeneral;
using log4net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;

namespace PdbWebAPI
{
    /// <summary>
    /// Both fields are data members, so an output and its ExceptionInfo serialize together under
    /// the data contract.
    /// </summary>
    [DataContract]
    public struct OutputWrapper<T>
    {
        [DataMember]
        public ExceptionInfo Error;
        [DataMember]
        public T Output;
    }

    #region ITestInterface
    /// <summary>
    /// Extends IDisposable, so every implementation must also provide Dispose.
    /// </summary>
    [ServiceContract]
    public interface ITestInterface : IDisposable
    {
        [OperationContract]
        void Test1();

        [OperationContract]
        void Test2(string token);

        [OperationContract]
        void Test3a(string token, out int extra);

        [OperationContract]
        void Test3b(out int extra);

        [OperationContract]
        void Test4a(string token, ref int extra);

        [OperationContract]
        void Test4b(ref int extra);

        [OperationContract]
        string Test5();

        [OperationContract]
        string Test6(string token);

        [OperationContract]
        string Test7a(string token, out int extra);

        [OperationContract]
        string Test7b(out int extra);

        [OperationContract]
        string Test8a(string token, ref int extra);

        [OperationContract]
        string Test8b(ref int extra);

        [OperationContract]
        Task AsyncTest1();

        [OperationContract]
        Task AsyncTest2(string token);

        [OperationContract]
        Task<string> AsyncTest3();

        [OperationContract]
        Task<string> AsyncTest4(string token);
    }
    #endregion
}
