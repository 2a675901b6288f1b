// Example host: the host's part of a nopCommerce shop, just enough to run the Allegro plug-in on 127.0.0.1.
// It builds the stand-in's and the plug-in's services, installs the plug-in on first start, maps its routes,
// publishes the host events to its consumers, runs its schedule tasks and serves the plainest admin pages.
using Example.Infrastructure;
using MelveVo.Plugin.Marketplace.Allegro;
using Nop.Core.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var pluginAssembly = typeof(AllegroMarketplacePlugin).Assembly;

//the stand-in (data, services) and the plug-in (its NopStartup, consumers, tasks, routes and plugin class)
builder.Services.AddNopStandIn(configuration, builder.Environment.ContentRootPath);
builder.Services.AddNopPlugin(configuration, pluginAssembly, AllegroDefaults.SystemName, "Allegro marketplace");

//MVC with the plug-in's controllers and compiled views; models validated on binding
builder.Services.AddScoped<ValidationFilter>();
builder.Services.AddControllersWithViews(options =>
    {
        options.Filters.AddService<ValidationFilter>();
        options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    })
    .AddApplicationPart(pluginAssembly)
    .ConfigureApplicationPartManager(manager =>
        manager.FeatureProviders.Add(new PluginViewsFeatureProvider(pluginAssembly, "MelveVo.Plugin.Marketplace.Allegro")));

//the host's schedule task runner
builder.Services.AddSingleton<ScheduleTaskRunner>();
builder.Services.AddHostedService<ScheduleTaskBackgroundService>();

//the host's plug-ins folder, where the plug-in keeps its debug log file
Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "Plugins"));

var app = builder.Build();

app.UseNopStandIn();
await HostInstaller.InstallAsync(app.Services, configuration, builder.Environment.ContentRootPath);

app.UseStaticFiles();
app.UseRouting();

app.MapNopRoutes();
app.MapControllerRoute("AdminHome", "Admin", new { area = "Admin", controller = "Home", action = "Index" });
app.MapControllerRoute("AdminArea", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapGet("/", () => Results.Redirect("/Admin"));

app.Run();
