import Header from "../components/Header";
import { useAppName } from "../stores/appStore";

export default function HomeView() {
  const appName = useAppName();
  return (
    <main>
      <Header title={appName} />
    </main>
  );
}
