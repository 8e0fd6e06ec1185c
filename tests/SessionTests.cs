using System;
using Engineering.Employee;
using Xunit;

public class SessionTests : IClassFixture<Host> {
 readonly Host host;
 public SessionTests(Host host){this.host=host;}

 [Fact] public void SignInLoadsTheAccountsProjects(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Assert.Equal("zhang",Api.Str(client.Get<object>("signedInUser"),"username"));
   Assert.Equal(2,client.Get<System.Windows.Forms.ComboBox>("projectChoice").Items.Count);
   Assert.Equal("zhang",client.Get<Api>("api").BusinessIdentity);
  }
 }
}
