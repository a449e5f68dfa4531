/*
 * Bundles a master Redemption mail item with an optional exception item and exception record from
 * a recurring series, and hands all three to ComUtil.ComRelease on Dispose or, failing that, in
 * the finalizer. SpecificItem chooses which mail item to work on, and IsDeletedRecurrence flags an
 * exception whose occurrence was deleted. The wrapper releases the references passed to its
 * constructors, so callers should not release them again.
 */
using Redemption;
using Obvirio.Telvivex.Util;
using System;

namespace Obvirio.Telvivex.OutlookSupport
{
   internal class RDOItemWrapper:IDisposable
   {
      Redemption.RDOMail _exceptionItem;

      public Redemption.RDOMail ExceptionItem 
      { 
         get
         {
            return _exceptionItem;
         }
      }

      Redemption.RDOMail _masterItem;

      public Redemption.RDOMail MasterItem 
      {
         get
         {
            return _masterItem;
         }
      }

      public Redemption.RDOMail SpecificItem
      {
         get
         {
            // When IsException is true this returns ExceptionItem even if it is null, which
            // happens when only an RDOException was supplied to the first constructor.
            return IsException ? ExceptionItem : MasterItem;
         }
      }

      bool _isException;
      public bool IsException
      {
         get
         {
            return _isException;
         }
      }

      Redemption.RDOException _exception;
      public Redemption.RDOException Exception 
      {
         get
         {
            return _exception;
         }
      }

      public bool IsDeletedRecurrence
      {
         get
         {
            return _exception != null && _exception.Deleted;
         }
      }

      public RDOItemWrapper(Redemption.RDOMail item, Redemption.RDOMail exceptionItem, Redemption.RDOException itemException)
      {
         if (item== null)
            throw new ArgumentNullException("item");

         this._masterItem = item;
         this._exceptionItem = exceptionItem;
         this._exception = itemException;
         // Either exception part being non-null counts as an exception; the second constructor
         // takes the flag from the caller instead.
         this._isException = (exceptionItem != null || itemException != null);
      }
      public RDOItemWrapper(Redemption.RDOMail item, Redemption.RDOMail exceptionItem, Redemption.RDOException itemException,bool isException)
      {
         if (item == null)
            throw new ArgumentNullException("item");

         this._masterItem = item;
         this._exceptionItem = exceptionItem;
         this._exception = itemException;
         this._isException = isException;
      }

      #region IDisposable Members

      public void Dispose()
      {
         Disposing(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// The disposing flag is ignored, so the finalizer releases the same three references that
      /// Dispose would.
      /// </summary>
      private void Disposing(bool disposing)
      {
         ComUtil.ComRelease(ref this._exceptionItem);
         ComUtil.ComRelease(ref this._exception);
         ComUtil.ComRelease(ref this._masterItem);
      }

      ~RDOItemWrapper()
      {
         Disposing(false);
      }

      #endregion
   }
}
