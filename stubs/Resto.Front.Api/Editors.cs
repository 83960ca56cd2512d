// Stand-in for the iikoFront API (Resto.Front.Api): edit sessions that collect changes until SubmitChanges.
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);

        void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);

        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }

    public interface ISubmittedEntities
    {
    }
}
