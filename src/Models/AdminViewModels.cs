using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>
/// All comes first, so these integers don't line up with PaymentLogStatus. Map between them by
/// name, not by cast.
/// </summary>
public enum PaymentLogStatusFilter { All, Successful, Failed, Pending }
public enum PaymentLogStatus { Pending, Successful, Failed }
public enum UserRoleFilter { All, Admins, Sellers, Inactive }
public enum ProductSort { Newest, Cheapest, Expensive, MostViewed, BestSelling, Discount }
